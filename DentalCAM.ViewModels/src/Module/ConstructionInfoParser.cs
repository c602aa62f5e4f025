/*
 * Reads an XML construction-info document into named point arrays. The constructor moves two
 * cursors to the first ConstructionFile and the first Tooth, then maps each tooth number to the
 * file names listed for it. ParseCurvesTable resets the cursors and walks both lists again,
 * filling a table of point arrays keyed by a short prefix plus an index; only teeth whose file
 * list contains the given STL name are parsed. ToString then writes that table as text blocks. The
 * cursors are used up by each walk, so ResetReaderState must run before any new walk.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;

using MeldeRix;

namespace DentalCAM.ViewModels.Module
{
    public class ConstructionInfoParser
    {

        /// <summary>
        /// Keys are a prefix plus an index, such as "C2", "DT1" or "ED1"; each value is the points
        /// stored for that key.
        /// </summary>
        Dictionary<string, Vectorf[]> _curvesTable;
        /// <summary>
        /// Maps a tooth number to every file name listed under it; the same name can appear under
        /// several numbers, and it is not de-duplicated within one list.
        /// </summary>
        Dictionary<int, List<string>> _fileNameTable;

        /// <summary>
        /// Cursors that are advanced with NextSibling and end as null once a walk is finished.
        /// </summary>
        XmlNode _constructionFile;
        XmlNode _tooth;

        XmlDocument _document;

        //_fileNameTable 中只有一个牙号的时候为true
        public bool IsSingleFile
        {
            get
            {
                // Before the constructor has run its body this is null; afterwards it is only
                // empty or filled, so a document with no tooth numbers also gives false.
                if (_fileNameTable == null)
                {
                    return false;
                }

                // True only when exactly one tooth number was found, however many file names that
                // number holds.
                return _fileNameTable.Count == 1;
            }
        }

        //初始化
        public ConstructionInfoParser(XmlDocument document)
        {
            // Any exception, for example from a tooth number that is not an integer, is traced and
            // swallowed. The parser then keeps whatever part of the file-name table was already
            // built.
            try
            {
                _fileNameTable = new Dictionary<int, List<string>>();
                _document = document;
                ResetReaderState();
                InitializeFileName();
            }
            catch (Exception ex)
            {
                Utils.ExceptionHandler.TraceException(ex);
            }
        }

        //提供路径方式查询XML文档
        public void InitializeFileName()
        {
            // Uses up the _constructionFile cursor, so a second call does nothing until
            // ResetReaderState runs again.
            while (_constructionFile != null)
            {
                XmlElement element = _constructionFile as XmlElement;
                /*element[ConstructionFile][ToothNumbers//int]{
                 * 42      //牙齿编号
                 * 44      //牙齿编号
                 * }
                 */
                if (element != null)
                {
                    XmlNodeList idNodes = element.SelectNodes("ToothNumbers/int");
                    // A construction file with no Filename child fails the XmlElement check below,
                    // so its tooth numbers are not recorded.
                    XmlNode filename = _constructionFile.SelectSingleNode("Filename");//文件名
                    foreach (XmlNode idNode in idNodes)
                    {
                        XmlElement id = idNode as XmlElement;
                        if (id != null && filename is XmlElement)
                        {
                            // int.Parse throws on text that is not an integer, which stops the
                            // whole walk.
                            int toothNumber = int.Parse(id.InnerText);//牙号
                            if (!_fileNameTable.ContainsKey(toothNumber))
                            {
                                // For example, file A listed for teeth 42 and 44 and file B listed
                                // for tooth 44 give 42→[A] and 44→[A, B].
                                _fileNameTable[toothNumber] = new List<string> { filename.InnerText };
                            }
                            else
                            {
                                _fileNameTable[toothNumber].Add(filename.InnerText);
                            }
                        }
                    }
                }
                // Every following sibling element is treated as a construction file, whatever its
                // name. Non-element siblings such as comments fail the cast and are skipped.
                _constructionFile = _constructionFile.NextSibling;
            }
        }

        //提供XML文档信息访问
        public Vectorf ParsePoint(XmlElement pointElement)
        {
            // Reads the x, y and z children of the element; if any one is missing, a generic
            // Exception is thrown.
            XmlNode _x = pointElement.SelectSingleNode("x");
            XmlNode _y = pointElement.SelectSingleNode("y");
            XmlNode _z = pointElement.SelectSingleNode("z");
            if (_x == null || _y == null || _z == null)
            {
                throw new Exception("Error while parsing curve points");
            }
            // Parsed with the invariant culture, so "1.5" always uses a dot whatever the system
            // locale is.
            float x = float.Parse(_x.InnerText, CultureInfo.InvariantCulture);
            float y = float.Parse(_y.InnerText, CultureInfo.InvariantCulture);
            float z = float.Parse(_z.InnerText, CultureInfo.InvariantCulture);
            return new Vectorf(x, y, z);
        }

        //xml解析loop，把解析出来放到_curvesTable
        public void ParseCurvesTable(string STLName)
        {
            //清空已存储目录
            ResetReaderState();

            // The first Tooth gets index 2 and each later Tooth one more. The count includes teeth
            // that are skipped, so an index follows the tooth's position among the Tooth elements.
            int toothIndex = 2;
            // Drill holes are numbered across all construction files, so none overwrites another.
            int drillHoleIndex = 1;


            //文件不为空继续访问
            while (_constructionFile != null)
            {
                XmlElement constructionFileElement = _constructionFile as XmlElement;

                if (constructionFileElement != null)
                {
                    XmlNodeList drillHoles = constructionFileElement.SelectNodes("DrillHoles/DrillHole");
                    foreach (XmlNode item in drillHoles)
                    {
                        // A DrillHole without a HoleType child makes the InnerText read below
                        // throw a NullReferenceException, which leaves ParseCurvesTable.
                        XmlNode drillHoleType = item.SelectSingleNode("HoleType");
                        XmlElement holeEle = item as XmlElement;

                        //构建符合格式的 curves tables[i]
                        if (holeEle != null && drillHoleType.InnerText == "ScrewHoleForPartAboveAbutment")
                        {
                            // Only holes of the matching type take an index, so the numbering has
                            // no gaps. For example, two matching holes in the first file and one
                            // in the second give DT1, DT2 and DT3.
                            ParseCurves(holeEle, drillHoleIndex, 1);
                            drillHoleIndex++;
                        }
                    }
                    // This ED1 entry is written after the drill holes. With several construction
                    // files, each later file overwrites the earlier ED1.
                    ParseCurves(constructionFileElement, 1, 2);
                }
                _constructionFile = _constructionFile.NextSibling;
            }
            //解析牙齿出来
            while (_tooth != null)
            {
                //获取牙号
                int toothNum = int.Parse(_tooth["Number"].InnerText);
                XmlElement toothElement = _tooth as XmlElement;

                //shape is the same and parse it
                if (toothElement != null && _fileNameTable.ContainsKey(toothNum) && _fileNameTable[toothNum].Contains(STLName))
                {
                    // Runs only when the tooth number was recorded by InitializeFileName and its
                    // list holds STLName, compared exactly and case-sensitively. The same
                    // toothIndex is used for the direction, point and curve keys.
                    ParseDirections(toothElement, toothIndex);
                    ParsePoints(toothElement, toothIndex);
                    ParseCurves(toothElement, toothIndex, 0);
                }

                _tooth = _tooth.NextSibling;
                // Skips comments and elements with other names, so only Tooth elements are parsed
                // and counted.
                while (_tooth != null && _tooth.Name != ("Tooth"))
                {
                    _tooth = _tooth.NextSibling;
                }
                toothIndex++;
            }


        }


        /*
         * _document 重新解析什么的，获取设置_constructionFile and _tooth 的resource 
         * 重新构建_curvesTable 数据结构{} _curvesTable是字典形式
         */
        private void ResetReaderState()
        {
            // SelectSingleNode returns only the first match; the walks reach the rest through
            // NextSibling. Replacing _curvesTable throws away the results of any earlier parse.
            _constructionFile = _document.SelectSingleNode("/ConstuctionInfo/ConstructionFileList/ConstructionFile");
            //teeth下有多个tooth 第一个tooth
            _tooth = _document.SelectSingleNode("/ConstuctionInfo/Teeth/Tooth");
            //重新构建_curvesTable
            _curvesTable = new Dictionary<string, Vectorf[]>();
        }

        /// <summary>
        /// For each direction whose start and axis elements are both present, stores a two-point
        /// segment from the start to the start plus the unit axis. For example, ScrewCenter (1,2,3)
        /// with AxisImplant (0,0,5) stores I2 as [(1,2,3), (1,2,4)]. IS and OI share the screw axis
        /// but start from different points.
        /// </summary>
        private void ParseDirections(XmlElement tooth, int index)
        {
            XmlElement implantAxis = tooth["AxisImplant"]; //implant axis 植入轴
            XmlElement screwAxis = tooth["AxisScrew"];     //screw axis 螺丝轴
            XmlElement screwCenter = tooth["ScrewCenter"]; //screw center 螺丝中心
            XmlElement srewChannel = tooth["ScrewChannelStart"];
            XmlElement implantCenter = tooth["Center"];    //implant center
            var directions = new Dictionary<string, Tuple<XmlElement, XmlElement>>()
         {
             {"I",Tuple.Create(screwCenter,implantAxis)},
             {"IS",Tuple.Create(srewChannel,screwAxis)},
             {"OI",Tuple.Create(implantCenter,screwAxis)}
         };

            // 每个 Tuple 对象中包含两个 XmlElement 对象：Item1 为起点，Item2 为方向
            foreach (var direction in directions)
            {
                string directionName = direction.Key;
                XmlElement dataElement = direction.Value.Item1;
                XmlElement originalElement = direction.Value.Item2;

                //起点和方向都存在时
                if (dataElement != null && originalElement != null)
                {
                    string key = directionName + index.ToString();
                    Vectorf[] curves = new Vectorf[2];//大小为2的curves数组
                    Vectorf point = ParsePoint(dataElement);
                    Vectorf normal = ParsePoint(originalElement).Normalized();
                    //构建符合格式的curves
                    curves[0] = point;
                    curves[1] = point + normal;
                    //把curves存储到_curvesTable里
                    _curvesTable[key] = curves;
                }

            }
        }

        /// <summary>
        /// Stores ScrewCenter as a one-point array under "CP" plus the index. Unlike ParseCurves,
        /// it does not close or extend the array.
        /// </summary>
        public void ParsePoints(XmlElement tooth, int index)
        {
            //没有找到tooth时返回
            if (tooth == null) return;

            //XML 元素名称和它们在 _curvesTable 中的键前缀
            var points = new Dictionary<string, string>()
        {
            {"ScrewCenter","CP"}
        };

            foreach (var point in points)
            {
                string key = point.Key;
                XmlElement dataElement = tooth[key];

                if (dataElement != null)
                {
                    string directionName = point.Value + index.ToString();
                    Vectorf[] curves = new Vectorf[1];
                    curves[0] = ParsePoint(dataElement);

                    _curvesTable[directionName] = curves;
                }



            }
        }
        /// <summary>
        /// curveType 0 reads the tooth margin curves and 1 reads drill-hole curves; any other value
        /// reads only EstimatedDirectionForCAM.
        /// </summary>
        public void ParseCurves(XmlElement tooth, int index, int curveType)
        {
            if (tooth == null) return;

            Dictionary<string, string> curvesInfo;


            if (curveType == 0)
            {
                curvesInfo = new Dictionary<string, string>() { { "MarginEmergenceProfile", "SE" }, { "MarginScrewOnTop", "ST" }, { "MarginScrewAboveAngulatedBend", "SA" }, { "MarginScrewOnImplantGeometry", "SM" }, { "MarginImplantGeometry", "SB" }, { "PreparationMargin", "PM" }, { "Margin", "C" }, };
            }
            else if (curveType == 1)
            {
                curvesInfo = new Dictionary<string, string>() { { "CurveTop", "DT" }, { "CurveBottom", "DB" }, { "EstimatedDirectionForCAM", "ED" }, };
            }
            else
            {
                curvesInfo = new Dictionary<string, string>() { { "EstimatedDirectionForCAM", "ED" }, };
            }

            // 这段代码是一个循环，它遍历了 curvesInfo 字典中的所有键值对。在每个迭代中，它创建了两个字符串变量 key 和 value，分别表示当前迭代的键和值。
            foreach (var curveInfo in curvesInfo)
            {
                string key = curveInfo.Key;
                string value = curveInfo.Value;

                //获取XmlElement，也就是解析XML文件
                XmlElement data = tooth[key];
                if (data != null)
                {

                    string directionName = value + index.ToString();
                    List<Vectorf> points = new List<Vectorf>();
                    // GetElementsByTagName collects every Vec3 descendant, not only direct
                    // children, in document order. EstimatedDirectionForCAM is read as a single
                    // point from the element itself.
                    if (curveInfo.Key != "EstimatedDirectionForCAM")
                    {
                        foreach (XmlElement pointElement in data.GetElementsByTagName("Vec3"))
                        {
                            points.Add(ParsePoint(pointElement));
                        }
                    }
                    else
                    {
                        points.Add(ParsePoint(data));
                    }

                    // An element with no Vec3 points writes nothing, so an existing entry under
                    // the same key is left as it was.
                    if (points.Count != 0)
                    {
                        //如果第一个元素和最后一个物体不是同一个，就把第一个赋值给curves，让他们形成封闭的曲线
                        if (!points[0].Equals(points[points.Count - 1]))
                        {
                            // A one-point list, such as ED, compares its only point with itself
                            // and stays at one point.
                            points.Add(points[0]);
                        }
                        //key是解析出来的Xml节点，Vectorf是这个节点的值，把他们的关系同意放到_curvesTable
                        _curvesTable[directionName] = points.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// True when the file name is listed under a tooth number that holds more than one entry.
        /// For example, with 44→[A, B] both A and B return true; with 42→[A] alone, A returns
        /// false.
        /// </summary>
        public bool ShareSameToothNumber(string fileName)
        {
            foreach (var item in _fileNameTable)
            {
                if (item.Value.Contains(fileName) && item.Value.Count > 1)
                {
                    return true;
                }
            }
            return false;
        }

        public override string ToString()
        {
            // Before ParseCurvesTable runs, the table is empty and this returns an empty string.
            StringBuilder builder = new StringBuilder();
            //二重循环的string key string value
            foreach (var kvp in _curvesTable)
            {
                // Each key produces a START_ line, one "x y z" line per point in invariant-culture
                // format, and an END_ line, in the dictionary's enumeration order.
                builder.AppendLine("START_" + kvp.Key);
                foreach (var value in kvp.Value)
                {
                    builder.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", value.X, value.Y, value.Z));
                }
                builder.AppendLine("END_" + kvp.Key);
            }
            return builder.ToString();
        }
    }
}
