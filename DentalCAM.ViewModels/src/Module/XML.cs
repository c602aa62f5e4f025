/*
 * Reads line-based XML text files and pulls tag values out of them by substring search rather than
 * a parser. A shared instance keeps the non-empty lines of the last file loaded by ReadXML, and
 * the Find methods walk those lines from a caller-held index that each hit moves.
 * ReadConstructionInfo first fills a tooth table (tooth number to reconstruction values), then
 * GetIndicationTypes turns each construction file block into one row of indication, drilling
 * options, shade, height and material group. ReadExpectedMillTime works on its own line array and
 * converts a machining time to milliseconds before factors are applied.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Windows;
using System.Windows.Forms;
using DentalCAM.Utils;

namespace DentalCAM.ViewModels.Module
{
    public class XML
    {
        /// <summary>
        /// Invalid marks a tooth combination GetIndicationTypeForTooth does not recognize;
        /// MapIndicationTypes turns it into an empty name unless the material overrides it.
        /// </summary>
        public enum IndicationTypes
        {
            AnatomicCrown,
            Coping,
            ScrewRetainedCoping,
            ScrewRetainedCrown,
            Abutment,
            AnatomicPontic,
            ReducedPontic,
            OffsetInlay,
            InlayOnlay,
            OverlayCrown,
            Veneer,
            PrimaryTelescope,
            SecondaryTelescope,
            AnatomicBridge,
            CopingBridge,
            ImplantCopingBridge,
            ImplantAnatomicBridge,
            VeneerBridge,
            PrimaryTelescopeBridge,
            SecondaryTelescopeBridge,
            BiteSplint,
            Bar,
            Invalid
        }

        /// <summary>
        /// Invalid covers a missing &lt;Material&gt; tag or any unlisted code; only Metal changes
        /// the shade lookup, and three groups override the indication mapping.
        /// </summary>
        public enum MaterialGroups
        {
            Zirconia,
            Metal,
            Plastics,
            Composites,
            Ceramics,
            CaldefenDenture,
            CaldefenDentOS,
            IvoBaseCadOS,
            Others,
            Invalid
        }

        /// <summary>
        /// Indication ids of FP.GetIndicationName. The table has no splint or bar: a splint maps to
        /// denture base (12), an implant bar to implant bridge (11); both telescope kinds to coping.
        /// </summary>
        public enum Product
        {
            Milling_Crown = 0, Milling_Bridge = 1, Milling_Inlay = 2, Milling_Abutment = 3, Milling_Veneer = 4,
            Prosthetics_ImplantCrown = 9, Milling_Coping = 10, Milling_PrimaryCoping = 10, Milling_SecondaryCoping = 10,
            Prosthetics_ImplantBar = 11, DentureBase = 12, Milling_Splint = 12
        }

        /// <summary>
        /// Created on first Instance access; the public constructor still allows separate
        /// instances, each with its own lines and tooth table.
        /// </summary>
        static private XML _instance = null;
        /// <summary>
        /// Every Find and Get helper indexes into these lines, so a new ReadXML call moves any
        /// caller-held index onto different content.
        /// </summary>
        private string[] XmlData;
        /// <summary>
        /// Values are appended in the order ReadConstructionInfo finds them: ReconstructionType,
        /// ImplantType, CutbackPerformed, then IsConnectToMesialNeighbor or "false";
        /// GetIndicationTypeForTooth reads them by position 0 to 3.
        /// </summary>
        private Dictionary<int, List<string>> constructionInfo;

        public static XML Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new XML();
                return _instance;
            }
        }

        public XML()
        {
            constructionInfo = new Dictionary<int, List<string>>();
        }

        /// <summary>
        /// Returns the live dictionary, so a later ReadConstructionInfo clearing it is visible to
        /// callers still holding it.
        /// </summary>
        public Dictionary<int, List<string>> GetConstructionInfo()
        {
            return constructionInfo;
        }

        public void KillField()
        {
            XmlData = new string[1];
        }

        /// <summary>
        /// Empty lines are dropped, so indices count non-empty lines only; a missing file returns 0
        /// and keeps the previous lines.
        /// </summary>
        public byte ReadXML(string FN)
        {
            if (!File.Exists(FN))
                return 0;
            XmlData = (from line in File.ReadAllLines(FN)
                       where !String.IsNullOrEmpty(line)
                       select line).ToArray();
            return 1;
        }

        /// <summary>
        /// Appends every non-empty line of FN after DfE's existing entries, growing it by one slot
        /// per line; DfE must not be null, and a missing file returns 0 with DfE untouched.
        /// </summary>
        public byte ReadXMLExtern(string FN, ref string[] DfE)
        {
            byte _ok = 0;
            string _zeile;

            if (!File.Exists(FN))
                return _ok;

            StreamReader _fah = new StreamReader(File.Open(FN, FileMode.Open, FileAccess.Read, FileShare.Read));
            try
            {
                while (!_fah.EndOfStream)
                {
                    _zeile = _fah.ReadLine();
                    if (!String.IsNullOrEmpty(_zeile))
                    {
                        Array.Resize<string>(ref DfE, DfE.Length + 1);
                        DfE[DfE.Length - 1] = _zeile;
                    }
                }
            }
            finally
            {
                if (_fah != null)
                    _fah.Dispose();
            }
            _ok = 1;
            return _ok;
        }

        /// <summary>
        /// Finds the first line from Index containing Vname and moves Index there; callers must
        /// step past it to reach the next hit. Value is set only when Entry follows the match start
        /// and Exit follows Entry, yet 1 is returned either way. Example:
        /// "&lt;Number&gt;12&lt;/Number&gt;" with Vname "Number" gives match 1, Entry 7, Exit 10,
        /// Value "12".
        /// </summary>
        public byte FindXML(string Vname, ref int Index, ref string Value, string Entry = ">", string Exit = "<")
        {
            byte _ok = 0;
            short _x;
            for (int i = Index; i < XmlData.Length; i++)
            {
                if (XmlData[i] != null)
                {
                    // _x, _entry_ and _exit_ hold 1-based positions, so 0 means not found and
                    // Substring starting at _entry_ begins just after Entry.
                    if ((_x = (short)(XmlData[i].IndexOf(Vname) + 1)) != 0)
                    {
                        _ok = 1;
                        Index = i;
                        short _entry_ = (short)(XmlData[i].IndexOf(Entry, _x - 1) + 1);
                        short _exit_ = 0;
                        if (_entry_ > 0)
                            _exit_ = (short)(XmlData[i].IndexOf(Exit, (int)_entry_) + 1);
                        if ((_entry_ != 0) && (_exit_ > _entry_))
                            Value = XmlData[i].Substring(_entry_, _exit_ - _entry_ - 1);
                        return _ok;
                    }
                }
            }
            return _ok;
        }

        /// <summary>
        /// Like FindXML over a caller array, without a start index; element 0 is never searched.
        /// Entry is sought from Vname's last character, so
        /// "&lt;total_machining_time&gt;00:12:30&lt;/total_machining_time&gt;" yields "00:12:30".
        /// </summary>
        public byte FindXMLextern(ref string[] DfE, string Vname, ref string Value, string Entry = ">", string Exit = "<")
        {
            byte _ok = 0;
            short _x;
            for (int i = 1; i < DfE.Length; i++)
            {
                if ((_x = (short)(DfE[i].IndexOf(Vname) + 1)) != 0)
                {
                    _ok = 1;
                    short _entry_ = (short)(DfE[i].IndexOf(Entry, _x + Vname.Length - 2) + 1);
                    short _exit_ = 0;
                    if (_entry_ > 0)
                        _exit_ = (short)(DfE[i].IndexOf(Exit, (int)_entry_) + 1);
                    if ((_entry_ != 0) & (_exit_ > _entry_))
                        Value = DfE[i].Substring(_entry_, _exit_ - _entry_ - 1);
                    return _ok;
                }
            }
            return _ok;
        }

        /// <summary>
        /// Parses a number from the first line at or after Index containing Vname. Mode 0 takes the
        /// text between the first "&gt;" and the first "&lt;" after the match; otherwise everything
        /// after Vname to the line end. A line with no usable span is passed over, but a span that
        /// fails to parse returns 0 at once with Value unchanged.
        /// </summary>
        public byte FindNumberXML(string Vname, ref int Index, ref double Value, byte SkipXMLZeichen = 0)
        {
            byte _ok = 0;
            short _x, _entry_, _exit_;
            string _number;
            short _exponent;
            double _exponentvalue = 0;
            for (int i = Index; i < XmlData.Length; i++)
            {
                if ((_x = (short)(XmlData[i].IndexOf(Vname) + 1)) != 0)
                {
                    Index = i;
                    if (SkipXMLZeichen == 0)
                    {
                        _entry_ = (short)(XmlData[i].IndexOf(">", _x - 1) + 1);
                        _exit_ = (short)(XmlData[i].IndexOf("<", _x - 1) + 1);
                    }
                    else
                    {
                        // Example: Vname "X=" on "X=3.2" gives _entry_ 2 and _exit_ 6, so
                        // Substring(2, 3) is "3.2".
                        _entry_ = (short)(_x + Vname.Length - 1);
                        _exit_ = (short)(XmlData[i].Length + 1);
                    }
                    if ((_entry_ != 0) && (_exit_ > _entry_))
                    {
                        _number = XmlData[i].Substring(_entry_, _exit_ - _entry_ - 1);
                        // An uppercase E splits off the exponent: "2.5E-3" keeps mantissa "2.5",
                        // and the converted mantissa is multiplied by 10^-3.
                        _exponent = (short)(_number.IndexOf("E") + 1);
                        if (_exponent != 0)
                        {
                            _exponentvalue = Convert.ToDouble(_number.Substring(_exponent));
                            _number = _number.Substring(0, _exponent - 1);
                        }
                        double _v;
                        if (Double.TryParse(_number, NumberStyles.Any, CultureInfo.InvariantCulture, out _v))
                        {
                            Value = Convert.ToDouble(Main.CheckKomma(_number));
                            if (_exponent != 0)
                                Value *= Math.Pow(10, _exponentvalue);
                            _ok = 1;
                        }
                        return _ok;
                    }
                }
            }
            return _ok;
        }

        /// <summary>
        /// StartIndex is 1-based: it advances to Entry, the value runs to the next Exit, and
        /// StartIndex ends one past Exit so repeated calls read successive values. Example: a="1.5"
        /// b="2" from 1 stops at the quote in position 3, reads "1.5" and leaves StartIndex at 8.
        /// </summary>
        public byte ExtractVal(string Ex, ref short StartIndex, ref double V, string Entry = "\"", string Exit = "\"")
        {
            try
            {
                while (Ex.Substring(StartIndex - 1, 1) != Entry)
                    StartIndex++;
                StartIndex++;
                // _i starts one past the value's first character, so that character is never
                // tested against Exit and the value has at least one character.
                short _i = (short)(StartIndex + 1);
                for (; Ex.Substring(_i - 1, 1) != Exit; _i++)
                { }
                string _V = Ex.Substring(StartIndex - 1, _i - StartIndex);

                _V = _V.Replace(".", GlobalV.DezTren);
                _V = _V.Replace(",", GlobalV.DezTren);
                V = Convert.ToDouble(_V);
                StartIndex = (short)(_i + 1);
                return 1;
            }
            catch (Exception e)
            {
                // Running past the end of Ex or unparsable text lands here: V is reset to 0 and
                // StartIndex keeps whatever position the scan reached.
                ExceptionHandler.TraceException(e);
                V = 0;
                return 0;
            }
        }

        /// <summary>
        /// Any type other than 2, or a missing file, returns null; other types still replace the
        /// loaded lines.
        /// </summary>
        public List<List<object>> ReadConstructionInfo(byte type, string filename)
        {
            int _index = 0;
            string _value = "";

            if (ReadXML(filename) != 1)
                return null;

            if (type == 2)
            {
                constructionInfo.Clear();
                while (FindXML("<Tooth>", ref _index, ref _value, "", "") == 1)
                {
                    string _number = "";
                    List<string> _paramlist = new List<string>();
                    if (FindXML("Number", ref _index, ref _number, ">", "<") != 1)
                        continue;
                    if (FindXML("ReconstructionType", ref _index, ref _value, ">", "<") == 1)
                        _paramlist.Add(_value);
                    if (FindXML("ImplantType", ref _index, ref _value, ">", "<") == 1)
                        _paramlist.Add(_value);
                    if (FindXML("CutbackPerformed", ref _index, ref _value, ">", "<") == 1)
                        _paramlist.Add(_value);
                    var _index1 = _index;
                    if (FindXML("IsConnectToMesialNeighbor", ref _index, ref _value, ">", "<") == 1)
                    {
                        var _index2 = _index1;
                        if (FindXML("<Tooth>", ref _index2, ref _value, ">", "<") == 1)
                        {
                            // A <Tooth> starting before the IsConnectToMesialNeighbor hit means
                            // that hit belongs to a later tooth: this tooth gets "false" and the
                            // scan resumes there. Example: teeth at 10 and 20 and a hit at 25 give
                            // "false" and _index 20.
                            if (_index2 < _index)
                            {
                                _paramlist.Add("false");
                                _index = _index2;
                            }
                            else
                                _paramlist.Add(_value);
                        }
                        else
                            _paramlist.Add(_value);
                    }
                    else
                    {
                        // With no such tag anywhere below, rewind to the last tag reached so the
                        // next <Tooth> search is not skipped past.
                        _paramlist.Add("false");
                        _index = _index1;
                    }
                    // Tooth numbers must be integers and unique: Convert.ToInt32 throws on other
                    // text, and Add throws on a repeated key.
                    constructionInfo.Add(Convert.ToInt32(_number), _paramlist);
                }

                return GetIndicationTypes();
            }

            return null;
        }

        /// <summary>
        /// Row order is file name, indication name, cavities enabled, drilling checked, shade,
        /// height, material group name. Each helper takes this block's index by value and uses the
        /// first match at or after it; the &lt;DrillHole&gt; search runs to the end of the file.
        /// </summary>
        public List<List<object>> GetIndicationTypes()
        {
            var _returnList = new List<List<object>>();
            int _index = 0;
            string _value = "";

            while (FindXML("<ConstructionFile>", ref _index, ref _value, ">", "<") == 1)
            {
                var _index1 = _index;
                string _drillholePresent = "";
                byte _drillholePresent2 = FindXML("<DrillHole>", ref _index1, ref _drillholePresent, ">", "<");

                // We get the Indication Types from the mesh file
                MaterialGroups _materialGroup = GetMaterial(_index);
                (string _model, IndicationTypes _indType) = GetMeshIndicationType(_index);
                string _indicationType = MapIndicationTypes(_indType, _materialGroup);
                (bool _isCavitiesEnabled, bool _isDrillingChecked) = GetIsDrillingsCavitiesEnabled(_indType, _drillholePresent2);
                string _materialColor;
                if (_materialGroup == MaterialGroups.Metal)
                    _materialColor = "-";
                else
                    _materialColor = GetMaterialColor(_index);
                float _height = GetHeight(_index);
                _returnList.Add(new List<object> { _model, _indicationType, _isCavitiesEnabled, _isDrillingChecked, _materialColor, _height, _materialGroup.ToString() });
                _index++;
            }
            return _returnList;
        }

        /// <summary>
        /// Exact, case-sensitive code comparison: "ZIHT" gives Zirconia, "zi" gives Invalid.
        /// </summary>
        private MaterialGroups GetMaterial(int index)
        {
            string _material = "";

            if (FindXML("<Material>", ref index, ref _material, ">", "<") == 1)
            {
                if (_material == "MLZI" || _material == "ZI" || _material == "ZIHT")
                    return MaterialGroups.Zirconia;
                else if (_material == "AU" || _material == "NP" || _material == "TI")
                    return MaterialGroups.Metal;
                else if (_material == "MLPMMA" || _material == "PEEK" || _material == "PMMA" || _material == "TRYIN" || _material == "WAX")
                    return MaterialGroups.Plastics;
                else if (_material == "FS" || _material == "GCER" || _material == "LS1" || _material == "LS2")
                    return MaterialGroups.Ceramics;
                else if (_material == "COMP" || _material == "RC")
                    return MaterialGroups.Composites;
                else if (_material == "Ivo_Disc")
                    return MaterialGroups.CaldefenDenture;
                else if (_material == "Ivo_Den" || _material == "Ivo_Den_Mlt")
                    return MaterialGroups.CaldefenDentOS;
                else if (_material == "Ivo_Bas")
                    return MaterialGroups.IvoBaseCadOS;
                else if (_material == "TEMP")
                    return MaterialGroups.Others;
            }

            return MaterialGroups.Invalid;
        }

        /// <summary>
        /// Only the listed shade codes pass, compared exactly; any other value or no tag gives "-".
        /// </summary>
        private string GetMaterialColor(int index)
        {
            string _color = "";

            if (FindXML("MaterialColor", ref index, ref _color, ">", "<") == 1)
            {
                if (_color == "A1" || _color == "A2" || _color == "A3" || _color == "A3,5" || _color == "A4" ||
                    _color == "B1" || _color == "B2" || _color == "B3" || _color == "B4" ||
                    _color == "C1" || _color == "C2" || _color == "C3" || _color == "C4" ||
                    _color == "D2" || _color == "D3" || _color == "D4" || _color == "0M1" || _color == "0M2" || _color == "0M3")
                    return _color;
            }

            return "-";
        }

        /// <summary>
        /// Parsed with the invariant culture and rounded to one decimal, e.g. "12.345" gives 12.3;
        /// no tag gives 0, while unparsable text throws to the caller.
        /// </summary>
        private float GetHeight(int index)
        {
            string _height = "";

            if (FindXML("Height", ref index, ref _height, ">", "<") == 1)
            {
                return (float)Math.Round(Convert.ToSingle(_height, CultureInfo.InvariantCulture), 1);
            }

            return 0.0f;
        }

        /// <summary>
        /// index is a local copy moved through Filename, ToothNumbers, PartType and
        /// IsScrewRetained. Every tooth listed must exist in constructionInfo, and at least one
        /// must be listed, because the fallback reads the first entry.
        /// </summary>
        private (string, IndicationTypes) GetMeshIndicationType(int index)
        {
            string _constructionType = "";
            List<IndicationTypes> _indication = new List<IndicationTypes>();
            string _isScrewRetained = "";
            string _ptype = "";  // required for abutment bar/coping/crown
            string _filename = "";

            // get filename
            FindXML("Filename", ref index, ref _filename, ">", "<");

            // Determine indication type from several xml values
            if (FindXML("ToothNumbers", ref index, ref _constructionType, ">", "<") == 1)
            {
                var _index = index;
                var _end = index;
                string _tag = "";
                if (FindXML("</ToothNumbers>", ref _end, ref _tag, ">", "<") != 1)
                    _end = XmlData.Length;
                // PartType and IsScrewRetained are read once and applied to every tooth of this
                // file.
                FindXML("<PartType>", ref index, ref _ptype, ">", "<");
                FindXML("IsScrewRetained", ref index, ref _isScrewRetained, ">", "<");
                // FindXML runs before the bound check, so an <int> beyond </ToothNumbers> ends the
                // loop unused.
                while (FindXML("<int>", ref _index, ref _constructionType, ">", "<") == 1 && _index <= _end)
                {
                    _indication.Add(GetIndicationTypeForTooth(constructionInfo[Convert.ToInt32(_constructionType)], _isScrewRetained, _ptype));
                    _index++;
                }
            }

            bool _implantBridgePresent = false;
            // The first SecondaryTelescopeBridge, AnatomicBridge, ImplantAnatomicBridge or Bar in
            // tooth order wins; then ImplantCopingBridge if present; else the first tooth's type.
            // Example: [AnatomicPontic, CopingBridge, ImplantCopingBridge] gives
            // ImplantCopingBridge.
            foreach (var ind in _indication)
            {
                if (ind == IndicationTypes.SecondaryTelescopeBridge || ind == IndicationTypes.AnatomicBridge || ind == IndicationTypes.ImplantAnatomicBridge || ind == IndicationTypes.Bar)
                    return (_filename, ind);

                // if coping bridge is available it could be implant coping bridge
                if (ind == IndicationTypes.ImplantCopingBridge)
                    _implantBridgePresent = true;
            }

            if (_implantBridgePresent)
                return (_filename, IndicationTypes.ImplantCopingBridge);

            return (_filename, _indication[0]);
        }

        /// <summary>
        /// Because of the else-if, pontics never get drilling checked even with a drill hole.
        /// Example: AnatomicCrown with a drill hole gives (true, true); ReducedPontic gives (false,
        /// false).
        /// </summary>
        private (bool, bool) GetIsDrillingsCavitiesEnabled(IndicationTypes indicationType, byte isDrillHolePresent)
        {
            bool _isCavitiesEnabled = true;
            bool _isDrillingChecked = false;

            if (indicationType == IndicationTypes.AnatomicPontic || indicationType == IndicationTypes.ReducedPontic)
                _isCavitiesEnabled = false;
            else if (indicationType == IndicationTypes.ScrewRetainedCoping || indicationType == IndicationTypes.ScrewRetainedCrown ||
                    indicationType == IndicationTypes.Abutment || indicationType == IndicationTypes.ImplantCopingBridge ||
                    indicationType == IndicationTypes.ImplantAnatomicBridge || indicationType == IndicationTypes.Bar || isDrillHolePresent == 1)
            {
                _isDrillingChecked = true;
            }

            return (_isCavitiesEnabled, _isDrillingChecked);
        }

        /// <summary>
        /// Positions 0 to 3 come from ReconstructionType, ImplantType, CutbackPerformed and
        /// IsConnectToMesialNeighbor. Only the exact text "false" selects the plain variant for
        /// screw retention, so an empty IsScrewRetained yields the screw-retained or implant
        /// variant.
        /// </summary>
        private IndicationTypes GetIndicationTypeForTooth(List<string> toothParameters, string isScrewRetained, string partType)
        {
            // 0 - ReconstructionType
            // 1 - ImplantType
            // 2 - isCoping
            // 3 - IsBridge
            // None(bridge)/CustomAbutment, WithoutAbutment(implantat)

            if (partType == "Abutment")
                return IndicationTypes.Abutment;

            if (toothParameters[0] == "Coping" || toothParameters[0] == "AnatomicCrown" || toothParameters[0] == "ReducedWaxup" || toothParameters[0] == "AnatomicWaxup")
            {
                // Another ImplantType, or a CutbackPerformed other than "true" or "false", falls
                // through to Invalid. Example: Coping, None, true, false with IsScrewRetained
                // "false" gives Coping.
                if (toothParameters[1] == "None" || toothParameters[1] == "CustomAbutment" || toothParameters[1] == "WithoutAbutment")
                {
                    if (toothParameters[2] == "false")
                    {
                        if (toothParameters[3] == "false")
                        {
                            return (isScrewRetained == "false") ? IndicationTypes.AnatomicCrown : IndicationTypes.ScrewRetainedCrown;
                        }
                        else
                        {
                            return (isScrewRetained == "false") ? IndicationTypes.AnatomicBridge : IndicationTypes.ImplantAnatomicBridge;
                        }
                    }
                    else if (toothParameters[2] == "true")
                    {
                        if (toothParameters[3] == "false")
                        {
                            return (isScrewRetained == "false") ? IndicationTypes.Coping : IndicationTypes.ScrewRetainedCoping;
                        }
                        else
                        {
                            return (isScrewRetained == "false") ? IndicationTypes.CopingBridge : IndicationTypes.ImplantCopingBridge;
                        }
                    }
                }
            }
            else if (toothParameters[0] == "AnatomicPontic" || toothParameters[0] == "ReducedPontic")
            {
                // A single pontic ignores ImplantType and screw retention: CutbackPerformed
                // "false" gives AnatomicPontic, anything else ReducedPontic.
                if (toothParameters[3] == "false")
                    return (toothParameters[2] == "false") ? IndicationTypes.AnatomicPontic : IndicationTypes.ReducedPontic;
                else if (toothParameters[1] == "CustomAbutment" || toothParameters[1] == "WithoutAbutment" || toothParameters[1] == "None")
                {
                    if (toothParameters[2] == "true")
                        return (isScrewRetained == "false") ? IndicationTypes.CopingBridge : IndicationTypes.ImplantCopingBridge;
                    else
                        return (isScrewRetained == "false") ? IndicationTypes.AnatomicBridge : IndicationTypes.ImplantAnatomicBridge;
                }
            }
            else if (toothParameters[0] == "WaxupPontic")
            {
                // WaxupPontic ignores IsBridge and screw retention.
                if (toothParameters[1] == "CustomAbutment" || toothParameters[1] == "WithoutAbutment" || toothParameters[1] == "None")
                {
                    if (toothParameters[2] == "true")
                        return IndicationTypes.CopingBridge;
                    else
                        return IndicationTypes.AnatomicBridge;
                }
            }
            else if (toothParameters[0] == "OffsetInlay")
                return IndicationTypes.OffsetInlay;
            else if (toothParameters[0] == "AnatomicInlay")
                return IndicationTypes.InlayOnlay;
            else if (toothParameters[0] == "OverlayCrown")
                return IndicationTypes.OverlayCrown;
            else if (toothParameters[0] == "Veneer")
                return (toothParameters[3] == "false") ? IndicationTypes.Veneer : IndicationTypes.VeneerBridge;
            else if (toothParameters[0] == "PrimaryTelescope")
                return (toothParameters[3] == "false") ? IndicationTypes.PrimaryTelescope : IndicationTypes.PrimaryTelescopeBridge;
            else if (toothParameters[0] == "SecondaryTelescope")
                return (toothParameters[3] == "false") ? IndicationTypes.SecondaryTelescope : IndicationTypes.SecondaryTelescopeBridge;
            else if (toothParameters[0] == "BiteSplint")
                return IndicationTypes.BiteSplint;
            else if(toothParameters[0] == "Bar" || toothParameters[0] == "BarPillar")
                return IndicationTypes.Bar;

            return IndicationTypes.Invalid;
        }

        /// <summary>
        /// Material is checked before indication, so the three listed groups decide the name
        /// whatever the indication. Otherwise indications share ids: ImplantAnatomicBridge maps to
        /// 9, while ImplantCopingBridge maps to 10 with plain copings.
        /// </summary>
        private string MapIndicationTypes(IndicationTypes indicationType, MaterialGroups materialGroup)
        {
            if (materialGroup == MaterialGroups.CaldefenDenture || materialGroup == MaterialGroups.IvoBaseCadOS)
                return FP.GetIndicationName((int)Product.DentureBase);
            // This is a special case as we can use PMF FPP and maps it to CaldefenDenture OS Creation
            else if (materialGroup == MaterialGroups.CaldefenDentOS)
                return FP.GetIndicationName((int)Product.Milling_Crown);
            else if (indicationType == IndicationTypes.Coping || indicationType == IndicationTypes.ScrewRetainedCoping || indicationType == IndicationTypes.CopingBridge || indicationType == IndicationTypes.ImplantCopingBridge)
                return FP.GetIndicationName((int)Product.Milling_Coping);
            else if (indicationType == IndicationTypes.AnatomicCrown || indicationType == IndicationTypes.ScrewRetainedCrown || indicationType == IndicationTypes.AnatomicBridge)
                return FP.GetIndicationName((int)Product.Milling_Crown);
            else if (indicationType == IndicationTypes.ImplantAnatomicBridge)
                return FP.GetIndicationName((int)Product.Prosthetics_ImplantCrown);
            else if (indicationType == IndicationTypes.InlayOnlay || indicationType == IndicationTypes.OffsetInlay || indicationType == IndicationTypes.OverlayCrown)
                return FP.GetIndicationName((int)Product.Milling_Inlay);
            else if (indicationType == IndicationTypes.Veneer || indicationType == IndicationTypes.VeneerBridge)
                return FP.GetIndicationName((int)Product.Milling_Veneer);
            else if (indicationType == IndicationTypes.Abutment)
                return FP.GetIndicationName((int)Product.Milling_Abutment);
            else if (indicationType == IndicationTypes.Bar)
                return FP.GetIndicationName((int)Product.Prosthetics_ImplantBar);
            else if (indicationType == IndicationTypes.PrimaryTelescope || indicationType == IndicationTypes.PrimaryTelescopeBridge)
                return FP.GetIndicationName((int)Product.Milling_PrimaryCoping);
            else if (indicationType == IndicationTypes.SecondaryTelescope || indicationType == IndicationTypes.SecondaryTelescopeBridge)
                return FP.GetIndicationName((int)Product.Milling_SecondaryCoping);
            else if (indicationType == IndicationTypes.BiteSplint)
                return FP.GetIndicationName((int)Product.Milling_Splint);
            else if (indicationType == IndicationTypes.AnatomicPontic || indicationType == IndicationTypes.ReducedPontic)
                return FP.GetIndicationName((int)Product.Milling_Bridge);
            return "";
        }

        /// <summary>
        /// Uses its own line array, leaving XmlData untouched; a missing file or tag leaves the
        /// time at 0 before MW_DataGen.ApplyMillTimeFactors adjusts it by reference.
        /// </summary>
        public string ReadExpectedMillTime(string fileName, int machineTypeIndex, int cycleTypeIndex, ParameterAddresses.CAMStrategyType strategyType)
        {
            // Read the value from the .xml at 5.axis path (should be unique to pmf export)
            var _extern = new string[0];
            string _exp_mill_time = "";

            ReadXMLExtern(fileName, ref _extern);

            // read the value from 5.axis since it is unique to pmf export
            FindXMLextern(ref _extern, "<total_machining_time>", ref _exp_mill_time, ">", "<");

            int milTimeInfoInMS = ConvertToMiliseconds(_exp_mill_time);
            MW_DataGen.ApplyMillTimeFactors(ref milTimeInfoInMS, machineTypeIndex, cycleTypeIndex, strategyType);

            return milTimeInfoInMS.ToString();
        }

        /// <summary>
        /// Sums part one times 60000, part two times 1000 and part three as is: "15:28:14" gives
        /// 900000 + 28000 + 14 = 928014. Fewer than six characters gives 0; fewer than three parts
        /// throws.
        /// </summary>
        private int ConvertToMiliseconds(string value)
        {
            //15:28:14
            if (value == null || value.Length < 6)
                return 0;
            string[] array = value.Split(':');
            return Convert.ToInt32(array[0]) * 60 * 1000 + Convert.ToInt32(array[1]) * 1000 + Convert.ToInt32(array[2]);
        }
    }
}
