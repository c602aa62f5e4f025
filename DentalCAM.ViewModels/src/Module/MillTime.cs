/*
 * Estimates machining time for a blank from per-work factor tables and publishes it through
 * Mediator as a duration text and a completion clock time, then hands it to Nesting. CalcMillTime
 * resets the shared CurrentlMillTime, adds each selected work's hours through CalculateMillTime
 * and CalcWorkTime, rounds to whole minutes and finally converts to days, the unit
 * CurrentFinishingTime adds to the current date. millTimeMatrices must be filled, as
 * LoadMillTimeProt does, before any calculation.
 */
using System;
using System.IO;
using DentalCAM.Localization;
using DentalCAM.Utils;
using Newtonsoft.Json;

namespace DentalCAM.ViewModels.Module
{
    public static class MillTime
    {
        /// <summary>
        /// Shared total: hours while CalcMillTime accumulates, days after its division by 24.
        /// </summary>
        private static double CurrentlMillTime;

        private const short QMM_Unit = 570;

        public static MillTimeMatrices millTimeMatrices;

        public static ProtocolMillTimeParameters protocollMillTimeMatrices;

        public static void CalcMillTime(Blank blank, Work W = null, bool useAllMeshes = false)
        {
            CurrentlMillTime = 0;

            // Both displays are blanked first, so they stay empty if a later step throws.
            Mediator.Instance.Send("MainMachiningTimeUpdated", "");
            Mediator.Instance.Send("MainCompletionTimeUpdated", "");

            Blank.Shape shape = blank.GetShape(0);

            if (W == null)
            {
                if (!useAllMeshes)
                {
                    // ActualWorks is indexed from 0; the GlobalV.Mp branch counts works from 1 to
                    // CountWorks() inclusive.
                    for (short i = 0; i < blank.ActualWorks.Count; i++)
                        CalculateMillTime(blank.ActualWorks[i], (short)shape.MaterialID, shape.BlankHeight);
                }
                else
                {
                    for (short i = 1; i <= GlobalV.Mp.CountWorks(); i++)
                        CalculateMillTime(GlobalV.Mp.SendWork(i), (short)shape.MaterialID, shape.BlankHeight);
                }
            }
            else
                CalculateMillTime(W, (short)shape.MaterialID, shape.BlankHeight);

            //Nachspanzeiten hinzufügen
            if (CurrentlMillTime > 0)
                CurrentlMillTime += 0.025;

            // Rounds to whole minutes: 1.111 h is 66.66 min, rounds to 67 and becomes 1.11667 h.
            CurrentlMillTime *= 60;
            CurrentlMillTime = Math.Round(CurrentlMillTime, 0);
            CurrentlMillTime /= 60;

            string h = Math.Truncate(CurrentlMillTime).ToString(); //CurrentlMillTime = 0,0165 => h = "0", CurrentlMillTime = 1,111 => h = "1"
            long.TryParse(h, out long LH);
            // Leftover minutes after the whole hours: for 1.11667 h, round(67 - 60) = 7, giving
            // the text 1h 7min.
            string m = Math.Round(CurrentlMillTime * 60 - LH * 60, 0).ToString();

            // Hours to days, the unit of an OLE Automation date, which CurrentFinishingTime and
            // the FromOADate call below both expect.
            CurrentlMillTime /= 24;

            Mediator.Instance.Send("MainMachiningTimeUpdated", h + "h " + m + "min");
            Mediator.Instance.Send("MainCompletionTimeUpdated", "");

            CurrentFinishingTime();

            if (double.IsNaN(CurrentlMillTime) == false)
                Nesting.SetMillTime(DateTime.FromOADate(CurrentlMillTime));
        }

        /// <summary>
        /// Adds one work's hours to CurrentlMillTime, using the strategy type and ID of the
        /// material; works whose Nest_MMill parameter is not 1 add nothing.
        /// </summary>
        private static void CalculateMillTime(Work W, short materialID, float height)
        {
            ParameterAddresses.CAMStrategyType strategieTyp = Material.GetStrategieTyp(Material.GetMaterialIndex(materialID, -1));
            int strategieID = Material.GetStrategieID(Material.GetMaterialIndex(materialID, -1));

            if (Convert.ToDouble(W.GetParameter(ParameterAddresses.WorkConstants.Nest_MMill)) == 1)
            {
                //wenn Frässtrategie, dann berechnen
                short typ = Convert.ToInt16(W.GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType));

                short quality = Convert.ToInt16(W.GetParameter(ParameterAddresses.WorkConstants.Imp_Quality));

                double dentalSurfaceSQM = Convert.ToSingle(W.GetParameter(ParameterAddresses.WorkConstants.C_Surface));
                CurrentlMillTime += CalcWorkTime(dentalSurfaceSQM, typ, quality, strategieTyp, strategieID, height);
            }
        }

        /// <summary>
        /// Returns hours: the product of the four factors times SF / QMM_Unit gives minutes, then
        /// divided by 60. With a strategy factor of 15, the other factors 1 and SF 1140, that is 15
        /// times 2 = 30 min, or 0.5 h.
        /// </summary>
        private static double CalcWorkTime(double SF, short Typ, short Q, ParameterAddresses.CAMStrategyType StrategyTyp, int StrategyID, float Blankheight)
        {
            float g = 0;

            EngineSets.GetEngineTyp(0);

            double Fertigungszeit = 0;
            // Kept when no row matches StrategyID or when Q is not 0, 1 or 2; the first matching
            // row wins.
            float Strategiefaktor = 15;

            foreach (MillTimeMatrices.MillTimeStrategyMatrix item in millTimeMatrices.StrategyMatrix)
            {
                if (item.StrategyID == StrategyID)
                {
                    if (Q == 0)
                        Strategiefaktor = item.LowQuality;
                    else
                        if (Q == 1)
                        Strategiefaktor = item.StandardQuality;
                    else
                        if (Q == 2)
                        Strategiefaktor = item.OptimalQuality;

                    break;
                }
            }

            float Indikationsfaktor = 1;

            // Prefab keeps the factor 1; otherwise the first row whose Indication equals Typ
            // supplies it.
            if (StrategyTyp != ParameterAddresses.CAMStrategyType.Prefab)
                foreach (MillTimeMatrices.MillTimeIndicationMatrix item in millTimeMatrices.IndicationMatrix)
                {
                    if (item.Indication == Typ)
                    {
                        Indikationsfaktor = item.IndicationFactor;

                        break;
                    }
                }

            float Materialfaktor = 1;

            // Only DiscMetals takes the row whose BlankHeight is nearest Blankheight: for rows 14,
            // 20, 25 and height 18 the distances are 4, 2, 7, so row 20 wins. Ties keep the
            // earlier row, and an empty matrix leaves 1.
            if (StrategyTyp == ParameterAddresses.CAMStrategyType.DiscMetals)
            {
                bool firstRun = true;


                foreach (MillTimeMatrices.MillTimeBlankHeightMatrix item in millTimeMatrices.BlankHeightMatrix)
                {
                    float tmp = Math.Abs(item.BlankHeight - Blankheight);
                    if (tmp < g || firstRun)
                    {
                        Materialfaktor = item.MillTimeFactor;
                        g = tmp;
                    }

                    firstRun = false;
                }
            }

            float Maschinenfaktor = 1;

            try
            {
                Fertigungszeit = Strategiefaktor * Indikationsfaktor * Materialfaktor * Maschinenfaktor;

                Fertigungszeit = Fertigungszeit * (SF / QMM_Unit);

                //Berechnung von min in h (durch 60 teilen)
                Fertigungszeit = Fertigungszeit / 60;
            }
            catch (Exception e)
            {
                e.TraceException();
            }

            return Fertigungszeit;
        }

        /// <summary>
        /// Shows now plus CurrentlMillTime, read as days, as HH:mm, e.g. 15:37 at 14:30 for 1h
        /// 7min; a total of 0 or NaN blanks the display. Called before the division by 24, hours
        /// would be read as days.
        /// </summary>
        public static void CurrentFinishingTime()
        {
            if (CurrentlMillTime == 0 || double.IsNaN(CurrentlMillTime))
            {
                Mediator.Instance.Send("MainCompletionTimeUpdated", "");
                return;
            }

            Mediator.Instance.Send("MainCompletionTimeUpdated", DateTime.FromOADate(DateTime.Now.ToOADate() + CurrentlMillTime).ToString("HH:mm"));
        }

        /// <summary>
        /// Failures are traced and swallowed, leaving the fields as before; if the matrix file
        /// fails, the factor file is not read.
        /// </summary>
        public static void LoadMillTimeProt()
        {
            try
            {
                string filenameMatrix = Path.Combine(ApplicationInfo.GetDentalCAMPath(), "MillTime_Matrix.json");
                millTimeMatrices = JsonConvert.DeserializeObject<MillTimeMatrices>(IOStreamHelper.ReadAllText(filenameMatrix));

                string filenameFactor = Path.Combine(ApplicationInfo.GetDentalCAMPath(), "MillTime_Factor.json");
                protocollMillTimeMatrices = JsonConvert.DeserializeObject<ProtocolMillTimeParameters>(IOStreamHelper.ReadAllText(filenameFactor));
            }
            catch (Exception e)
            {
                e.TraceException();
            }
        }
    }

    /// <summary>
    /// Tables deserialized from MillTime_Matrix.json; CalcWorkTime scans each array in order.
    /// </summary>
    public class MillTimeMatrices
    {
        public MillTimeBlankHeightMatrix[] BlankHeightMatrix;
        public MillTimeIndicationMatrix[] IndicationMatrix;
        public MillTimeStrategyMatrix[] StrategyMatrix;

        public struct MillTimeBlankHeightMatrix
        {
            public int BlankHeight;
            public float MillTimeFactor;
        }

        public struct MillTimeIndicationMatrix
        {
            public int Indication;
            public float IndicationFactor;

            public string IndicationName; //für Debug wird diese nur mit in der Json angegeben, beim Lesen wird der Wert nicht mehr genutzt
        }

        public struct MillTimeStrategyMatrix
        {
            public int StrategyID;

            public string StrategyDescription;

            public float LowQuality;
            public float StandardQuality;
            public float OptimalQuality;
        }
    }
}
