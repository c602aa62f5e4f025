/*
 * Holds one machining block's parameters in an array of Parameter objects indexed by parameter
 * number. The array's size and slot numbers follow the fB layout when Main.MWincluded() returns 0
 * and the FbMW layout otherwise. GetFromForm and SetInForm copy values between the array and a
 * form list. FillFlexRow turns the block into a display row, looking up tool data by the stored
 * tool number. GetParameter picks one element of a slot's value array according to the W_Typ set
 * earlier by SetWTyp.
 */
using System;
using DentalCAM.ViewModels.Models.Settings;
using static DentalCAM.ViewModels.Module.ParameterAddresses;
using static DentalCAM.ViewModels.Module.ParameterAddresses.HK;

namespace DentalCAM.ViewModels.Module
{
    public class FB
    {
        Parameter[] BP;

        private int W_Typ;

        public FB()
        {
            // The array is one longer than the parameter count, so the highest parameter number is
            // a valid index; every slot gets its own Parameter, so no lookup meets null.
            if (Main.MWincluded() == 0)
                BP = new Parameter[fB.NumPs + 1];
            else
                BP = new Parameter[FbMW.NumP + 1];

            for (var i = 0; i < BP.Length; i++)
            {
                BP[i] = new Parameter();
            }
        }

        public void SetWTyp(int WTyp) => W_Typ = WTyp;

        public void SetParameter(short PNr, Array Value)
        {
            // Numbers past the last slot are ignored without any message.
            if (PNr > BP.Length - 1)
                return;
            BP[PNr].SetValueAray(Value);
        }

        public string GetMachineType()
        {
            if (Main.MWincluded() == 0)
                return FP.GetFBTypPlaintext(Convert.ToInt16(BP[fB.Typ].GetVal()));
            return FP.GetFBTypPlaintext(Convert.ToInt16(BP[FbMW.X_Typ].GetVal()));
        }

        public void FillFlexRow(ref MachiningParameter param, short Row)
        {
            try
            {
                if (Main.MWincluded() == 0)
                {
                    param.Number = Row;
                    param.MachiningType = FP.GetFBTypPlaintext(Convert.ToInt16(BP[fB.Typ].GetVal()));
                    param.Name = BP[fB.FBName].GetVal().ToString();
                    param.Angle = GetAnglePlaintext(Convert.ToInt16(BP[fB.Angle].GetVal()));
                    // The stored tool number is zero-based and SendTool takes it plus one, so a
                    // stored 0 reads tool 1.
                    param.Tool = Tools.SendTool((short)(Convert.ToInt16(BP[fB.ToolNumber].GetVal()) + 1)).GetParameter(T.ToolName).ToString();
                    param.ToolDiameter = Convert.ToSingle(Format.GAS(Tools.SendTool((short)(Convert.ToInt32(BP[fB.ToolNumber].GetVal()) + 1)).GetParameter(T.D), 2));
                    param.ToolType = Tools.GetTypPlaintext((Convert.ToInt16(Tools.SendTool((short)(Convert.ToInt16(BP[fB.ToolNumber].GetVal()) + 1)).GetParameter(T.Typ))));
                    param.Station = Convert.ToInt32(BP[fB.WZGstatNumber].GetVal());
                    return;
                }

                param.Number = Row;
                param.MachiningType = FP.GetFBTypPlaintext(Convert.ToInt16(BP[FbMW.X_Typ].GetVal()));
                param.Name = BP[FbMW.X_FBName].GetVal().ToString();
                param.Angle = GetAnglePlaintext(Convert.ToInt16(BP[FbMW.X_Angle].GetVal()));
                param.Tool = Tools.SendTool((short)(Convert.ToInt16(BP[FbMW.X_ToolNumber].GetVal()) + 1)).GetParameter(T.ToolName).ToString();
                param.ToolDiameter = Convert.ToSingle(Format.GAS(Tools.SendTool((short)(Convert.ToInt32(BP[FbMW.X_ToolNumber].GetVal()) + 1)).GetParameter(T.D), 2));
                param.ToolType = Tools.GetTypPlaintext((Convert.ToInt16(Tools.SendTool((short)(Convert.ToInt16(BP[FbMW.X_ToolNumber].GetVal()) + 1)).GetParameter(T.Typ))));
                param.Station = Convert.ToInt32(BP[FbMW.X_WZGStation].GetVal());
            }
            catch (Exception e)
            {
                // Any conversion or lookup failure goes to ShowException, and the row keeps
                // whatever fields were assigned before the failure.
                Utils.ExceptionHandler.ShowException(e);
            }
        }

        private string GetAnglePlaintext(short Index)
        {
            string retVal;
            // Index 0 gives "0,0"; every other index, negative ones included, gives "180,0".
            if (Index == 0)
                retVal = "0,0";
            else
                retVal = "180,0";

            return retVal;
        }

        public void GetFromForm(System.Collections.ObjectModel.ObservableCollection<MillSettings> listViewSource)
        {
            for (var i = 0; i < listViewSource.Count; i++)
            {
                var value = listViewSource[i].GetValue();
                BP[listViewSource[i].Pnr].SetValueAray(value);
            }
        }

        public void SetInForm(System.Collections.ObjectModel.ObservableCollection<MillSettings> listViewSource)
        {
            foreach (var setting in listViewSource)
            {
                var iPos = setting.Pnr;
                // Rows with Pnr 0 are skipped here, although GetFromForm still writes them into
                // slot 0.
                if (iPos == 0)
                    continue;
                var value = BP[iPos].GetValAray();
                setting.SetValue(value);
            }
        }

        /// <summary>
        /// This is the highest valid parameter number, one less than the array length.
        /// </summary>
        public short NumParameter() => (short)(BP.Length - 1);

        public object GetParameter(short PNr)
        {
            var tempArr = BP[PNr].GetValAray();
            // Element 0 is the fallback, and element W_Typ+1 replaces it when it parses as a
            // double, so with W_Typ 2 a numeric element 3 wins. A non-numeric element 0 is
            // returned as the raw object. Parsing uses the current culture.
            object temp = tempArr[0];
            if (double.TryParse(Convert.ToString(temp), out var d))
                temp = d;

            if (double.TryParse(Convert.ToString(tempArr[W_Typ + 1]), out var dT))
                temp = dT;

            return temp;
        }

        public void GetParameterAray(short PNr, ref object[] Value)
        {
            Value = BP[PNr].GetValAray();
        }
    }
}
