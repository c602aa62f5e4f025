using System;

namespace DentalCAM.ViewModels.Module {
	/// <summary>
	/// Stellt ein Objekt des Parameters dar mit den verschiedensten Dimensionen
	/// </summary>
	public class Parameter {

        /// <summary>
        /// Hält den Wert des Parameters, hat für jede Bearbeitungsart ein Feld, Index "0" ist std
        /// Je nach Parameter ist der wert "xbyte" or "single" oder "string"
        /// </summary>
        object[] MyValue;

        public Parameter()
        {
            // One slot per work type plus slot 0 for the standard value; every slot starts as an
            // empty string, not null.
            MyValue = new object[FP.NumberWorkTypes() + 1];
            for (int i = 0; i < MyValue.Length; i++) {
                MyValue[i] = "";
            }
        }

        /// <summary>
        /// Setzt den Wert des Parameter überschreibt das alte objekt
        /// </summary>
        /// <param name="value">der neue Wert</param>
        public void SetValue(object value, int index = 0) {
			// No range check: an index outside 0..NumberWorkTypes() throws
			// IndexOutOfRangeException.
			MyValue[index] = value;
        }

        public object GetVal() {
			return MyValue[0];
        }

        public int GetIntVal()
        {
			// Convert.ToInt32 on the empty-string default throws FormatException; a float value is
			// rounded to the nearest even integer, so 2.5 gives 2.
			return Convert.ToInt32(MyValue[0]);
        }

        /// <summary>
        /// Returns parameters of all work types (including STD), index 0 = STD
        /// </summary>
        public object[] GetValAray()
        {
            int arrLen = MyValue.Length;
            object[] arrRet = new object[arrLen];
            // Returns a shallow copy, so replacing an entry in the result leaves this parameter
            // unchanged.
            Array.Copy(MyValue, arrRet, arrLen);
            return arrRet;
        }

        /// <summary>
        /// Write parameters of all work types (including STD), index 0 = STD
        /// </summary>
        public void SetValueAray(System.Array Value) {
            for (int i = 0; i < MyValue.Length; i++) {
                // Clearing first means slots beyond the end of Value end up as empty strings
                // rather than keeping old values; entries of Value past MyValue.Length are
                // ignored.
                MyValue[i] = "";

                if (i < Value.Length) {
                    SetValue(Value.GetValue(i), i);
                }
            }
		}

	}
    public static class Paratransfer {

        /// <summary>
        /// Stellt die Informationen zu einem Parameter zur Verfügung 
        /// </summary>
        private struct ParameterSetting {
            public string PName;
            public short PNr;
            public short Reference;
            public short Typ;
            public short AnzDec;
            public object Min;
            public object Max;
            public string Unit;
        }

        private static ParameterSetting[] PS;

        /// <summary>
        /// Bereitet die Parameterdaten vor, übergibt einen Record mit allen 
        /// notwendigen Informationen 
        /// </summary>
        public static DentalCAM.ViewModels.Models.Settings.MillSettings PrepUS(short References, short PNr, short NumSpecialFields)
        {
            short n;
            // Index 0 doubles as "not found", so PS[0] is never used as a real entry.
            n = GetPFindex(References, PNr);
            if (n == 0)
                return null;

            // Typ selects the editor: 0 single text box, 1 multi text box, 2 multi check box, any
            // negative value a combo box; other positive values yield null.
            if (PS[n].Typ == 0)
                return new DentalCAM.ViewModels.Models.Settings.SingleTextBoxMillSetting(
                    $"{PNr}-{PS[n].PName}",
                    PS[n].Unit, PNr,
                    (short)PS[n].Typ,
                    PS[n].AnzDec,
                    PS[n].Min,
                    PS[n].Max,
                    NumSpecialFields);

            if (PS[n].Typ == 1)
                return new DentalCAM.ViewModels.Models.Settings.MultiTextBoxMillSetting(
                    $"{PNr}-{PS[n].PName}",
                    PS[n].Unit,
                    PNr,
                    (short)PS[n].Typ,
                    PS[n].AnzDec,
                    PS[n].Min,
                    PS[n].Max,
                    NumSpecialFields);

            if (PS[n].Typ == 2)
                return new DentalCAM.ViewModels.Models.Settings.MultiCheckBoxMillSetting(
                    $"{PNr}-{PS[n].PName}",
                    PS[n].Unit,
                    PNr,
                    (short)PS[n].Typ,
                    PS[n].AnzDec,
                    PS[n].Min,
                    PS[n].Max,
                    NumSpecialFields);

            if (PS[n].Typ < 0)
                return new DentalCAM.ViewModels.Models.Settings.SingleComboBoxMillSetting(
                    $"{PNr}-{PS[n].PName}",
                    PS[n].Unit,
                    PNr,
                    (short)PS[n].Typ,
                    PS[n].AnzDec,
                    PS[n].Min,
                    PS[n].Max,
                    NumSpecialFields);

            return null;
        }

        /// <summary>
        /// ermittelt den Index des Parameters in der parameterliste
        /// </summary>
		/// <param name="Bezug">Bezug P, T oder DP</param>
		/// <param name="PNr">Parameternummer in der Parameterliste</param>
		/// <returns>index in der PS-Reihe, if not found returns 0 </returns>
        private static short GetPFindex(short Bezug, short PNr)
        {
            // Starts at 1 because 0 is reserved as the not-found result; the first entry matching
            // both reference and number wins.
            for (short i = 1; i < PS.Length; i++) {
                if (PS[i].Reference == Bezug && PS[i].PNr == PNr)
                    return i;
            }
            return 0; // error, this parameter couldn't be found
        }
    }
}
