using System;
using System.Collections.Generic;

namespace DentalCAM.ViewModels.Module
{
    /// <summary>
    /// Tool data plus a parameter table addressed by number through SetParameter and GetParameter.
    /// </summary>
    public class Tool
    {
        /// <summary>Values of the HK.T.Typ parameter (0 end mill, 1 ball nose, 2 torus, 3 conical).</summary>
        public enum Shapes { Ball = 1 }

        public string ID { get; set; }

        public int? ToolNumber { get; set; }

        public int ToolCamNumber { get; set; }

        public long MaximumToolLifeTime { get; set; }

        public int ToolDiameter { get; set; }

        public int CuttingDiameter { get; set; }

        public int TotalLength { get; set; }

        public int CuttingLength { get; set; }

        public int ChuckingLength { get; set; }

        public int StopRingHeight { get; set; }

        public bool IsAirTool { get; set; }

        public int ToolCategory { get; set; }

        public int ToolType { get; set; }

        public List<string> MachineModels { get; set; }

        private Parameter[] TP;

        public List<AssignedOEM> AssignedOEMs { get; set; }

        public Tool()
        {
            // Slot 0 is left null; valid parameter numbers are 1 to 10.
            TP = new Parameter[11];
            for (var i = 1; i < TP.Length; i++)
                TP[i] = new Parameter();
        }

        public void SetParameter(Int16 PNr, object Value)
        {
            // Numbers above 10 are ignored, but 0 and negatives are not guarded and fail.
            if (PNr >= TP.Length)
                return;
            TP[PNr].SetValue(Value, 0);
        }

        // These three do nothing and have no caller. Their form arguments are plain objects:
        // reading tools.json reflects over every method of Tool, and WPF parameter types made
        // that fail where WPF is absent.
        public void FillFlexRow(ref object FG, ref Int16 Row)
        {
        }

        public void GetFromForm(ref object f)
        {
        }

        public void SetInForm(ref object f)
        {
        }

        public Int16 AnzParameter()
        {
            // Reports 10, the count excluding the unused slot 0.
            return (Int16) (TP.Length - 1);
        }

        public object GetParameter(Int16 PNr)
        {
            // No range check here, unlike SetParameter.
            return TP[PNr].GetVal();
        }
    }
}
