// Stands in for Excel automation (Microsoft.Office.Interop.Excel and Microsoft.Office.Core) with only the names
// Module/Report.cs uses; other files import the namespace beside System.Windows, so it defines no further names.
// No Excel runs: the workbook lives in memory and records the cells and pictures the report writes.
using System.Collections.Generic;

namespace Microsoft.Office.Core
{
    public enum MsoTriState
    {
        msoFalse = 0,
        msoCTrue = 1
    }
}

namespace Microsoft.Office.Interop.Excel
{
    using Microsoft.Office.Core;

    public class Application
    {
        public Workbooks Workbooks { get; } = new Workbooks();

        public bool Visible { get; set; }
    }

    /// <summary>What the report starts: the application itself.</summary>
    public class ApplicationClass : Application
    {
    }

    public class Workbooks
    {
        /// <summary>
        /// A new book from the template. The template file is not read here, so the book starts empty.
        /// </summary>
        public _Workbook Add(string template)
        {
            return new _Workbook();
        }
    }

    public class _Workbook
    {
        public Sheets Worksheets { get; } = new Sheets();

        public bool Saved { get; set; }
    }

    public class Sheets
    {
        private readonly List<Worksheet> sheets = new List<Worksheet>();

        /// <summary>One-based, as in Excel; a sheet comes into being when first asked for.</summary>
        public object this[int index]
        {
            get
            {
                while (sheets.Count < index)
                    sheets.Add(new Worksheet());
                return sheets[index - 1];
            }
        }
    }

    public class Worksheet
    {
        public Range Cells { get; } = new Range();

        public Shapes Shapes { get; } = new Shapes();

        /// <summary>No window shows the sheets, so there is nothing to bring forward.</summary>
        public void Activate()
        {
        }
    }

    /// <summary>The sheet's cells by one-based row and column; an unwritten cell reads null.</summary>
    public class Range
    {
        private readonly Dictionary<(int, int), object> values = new Dictionary<(int, int), object>();

        public object this[int row, int column]
        {
            get { return values.TryGetValue((row, column), out object value) ? value : null; }
            set { values[(row, column)] = value; }
        }
    }

    public class Shapes
    {
        private readonly List<Shape> pictures = new List<Shape>();

        public Shape AddPicture(string fileName, MsoTriState linkToFile, MsoTriState saveWithDocument,
            float left, float top, float width, float height)
        {
            var shape = new Shape(fileName, left, top, width, height);
            pictures.Add(shape);
            return shape;
        }
    }

    /// <summary>A picture on a sheet: its file and its place in points.</summary>
    public class Shape
    {
        public Shape(string fileName, float left, float top, float width, float height)
        {
            FileName = fileName;
            Left = left;
            Top = top;
            Width = width;
            Height = height;
        }

        public string FileName { get; }
        public float Left { get; }
        public float Top { get; }
        public float Width { get; }
        public float Height { get; }

        public MsoTriState LockAspectRatio { get; set; }
    }
}
