/*
 * Holds state for an external front end behind one lazily created shared instance: two decimal
 * values that arrive through mediator messages, the original file path read from a CNC protocol
 * file, and a remembered protocol file name. ReadCNCProtocol has to run before
 * ExternUI_OriginalFilePath or ExocadsErrorLog have a path to work with. MacroProtocol must be
 * given a file name once before later calls can leave it out.
 */
using System;

namespace DentalCAM.ViewModels.Module
{
    public class ExternUI
    {
        private byte mExternUI; // 0-keine ext. UI; 1-trans,2-exocad
        private string OriginalFilePath;
        private string ProjectName;
        private string ImplLibDescriptor;
        private decimal _closeBarDiameterValue;
        private decimal _barDiameterAngleValue;

        public const string ExocadStopFilename = "stop_stlpathcalc";
        static readonly Lazy<ExternUI> _instance = new Lazy<ExternUI>(() => new ExternUI());

        public static ExternUI Instance => _instance.Value;

        public ExternUI()
        {
            Utils.Mediator.Instance.Register("ExternUICloseBarDiameterValueUpdated", (parameter) => _closeBarDiameterValue = Convert.ToDecimal(parameter));
            Utils.Mediator.Instance.Register("ExternUiBarDiameterAngleValueUpdated", (parameter) => _barDiameterAngleValue = Convert.ToDecimal(parameter));
        }

        private string MacroProtocol_mFileName;

        /// <summary>
        /// A non-empty FileName is stored and reused by every later call that passes none; until
        /// one has been stored, Main.Protocol receives a null file name.
        /// </summary>
        public void MacroProtocol(string Expression, string FileName = "")
        {
            if (!string.IsNullOrEmpty(FileName))
                MacroProtocol_mFileName = FileName;
            Main.Protocol(Expression, MacroProtocol_mFileName);
        }

        public void ReadCNCProtocol(string Folname)
        {
            using (var SR = Utils.IOStreamHelper.CreateReader(Folname + @"\CSProt.txt"))
            {
                while (!SR.EndOfStream)
                {
                    string Expression = SR.ReadLine();
                    if (Expression.StartsWith("MBR=", StringComparison.Ordinal))
                        GlobalV.S[(int)ParameterAddresses.HK.Set.Series].SetValue(Convert.ToDouble(Expression.Substring(4)), 0);
                    else if (Expression.StartsWith("ORF=", StringComparison.Ordinal))
                        OriginalFilePath = Expression.Substring(4);
                }
            }
        }

        public byte ExternUI_Type() => mExternUI;

        public string ExternUI_OriginalFilePath() => OriginalFilePath;

        public string ExternUI_ProjectName() => "allnc";

        public string ExternUI_Implant()
        {
            return ImplLibDescriptor;
        }

        public void ExocadsErrorLog(string Expression)
        {
            // Nothing is written unless the type is 2.
            if (mExternUI != 2)
                return;
            Main.Protocol(Expression, OriginalFilePath + @"\stlpathcalc.err");
        }
    }
}
