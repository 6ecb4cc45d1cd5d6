// Stand-in for Excel (Microsoft.Office.Interop.Excel) off Windows: the members that DrateVex calls,
// with the cells kept in memory. See README.md.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// Does nothing here, unlike Excel, which shows again the rows that a filter hid.
    /// </summary>
    public enum XlAutoFilterOperator
    {
        xlAnd = 1
    }

    public class Application
    {
        public Application()
        {
            Workbooks = new Workbooks(this);
            ActiveWindow = new Window();
        }

        public Workbooks Workbooks { get; }
        public Workbook ActiveWorkbook { get; internal set; }
        public Window ActiveWindow { get; }
        public bool Interactive { get; set; } = true;
        public Range ActiveCell => ActiveWorkbook.Worksheets.First().Cells[1, 1];
    }

    public class Window
    {
        public void Activate()
        {
        }
    }

    public class Workbooks
    {
        private readonly Application App;

        internal Workbooks(Application app)
        {
            App = app;
        }

        public Workbook Add()
        {
            App.ActiveWorkbook = new Workbook();
            App.ActiveWorkbook.Worksheets.Add();
            return App.ActiveWorkbook;
        }
    }

    public class Workbook
    {
        public Sheets Worksheets { get; } = new Sheets();
    }

    public class Sheets : IEnumerable<Worksheet>
    {
        private readonly List<Worksheet> List = new List<Worksheet>();

        public Worksheet Add()
        {
            var sheet = new Worksheet { Name = "Sheet" + (List.Count + 1) };
            List.Add(sheet);
            return sheet;
        }

        public IEnumerator<Worksheet> GetEnumerator() => List.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => List.GetEnumerator();
    }

    public class Worksheet
    {
        internal readonly Dictionary<Tuple<int, int>, object> Values = new Dictionary<Tuple<int, int>, object>();

        public string Name { get; set; }

        /// <summary>All the cells; Cells[row, column] is one cell, 1-based.</summary>
        public Range Cells => new Range(this, 1, 1, 1048576, 16384);

        /// <summary>Range[cell1, cell2] is the block from cell1 to cell2.</summary>
        public Range Range => Cells;

        /// <summary>From A1 to the last used cell.</summary>
        public Range UsedRange => new Range(this, 1, 1, Values.Keys.Select(x => x.Item1).DefaultIfEmpty(1).Max(), Values.Keys.Select(x => x.Item2).DefaultIfEmpty(1).Max());

        public AutoFilter AutoFilter { get; internal set; }

        public bool AutoFilterMode
        {
            get => AutoFilter != null;
            set
            {
                if (!value) AutoFilter = null;
            }
        }
    }

    public class AutoFilter
    {
        public void ShowAllData()
        {
        }
    }

    public class RangeCount
    {
        public int Count { get; internal set; }
    }

    public class Range
    {
        private readonly Worksheet Sheet;
        private readonly int Row;
        private readonly int Column;
        private readonly int Height;
        private readonly int Width;

        internal Range(Worksheet sheet, int row, int column, int height, int width)
        {
            Sheet = sheet;
            Row = row;
            Column = column;
            Height = height;
            Width = width;
        }

        public RangeCount Rows => new RangeCount { Count = Height };
        public RangeCount Columns => new RangeCount { Count = Width };

        /// <summary>
        /// With two cells, the block from the first to the second; with two numbers, the cell at that
        /// 1-based row and column of this range.
        /// </summary>
        public Range this[object cell1, object cell2]
        {
            get
            {
                if (cell1 is Range from && cell2 is Range to)
                {
                    return new Range(Sheet, from.Row, from.Column, to.Row + to.Height - from.Row, to.Column + to.Width - from.Column);
                }
                // Cells given as address strings such as "A1" throw a FormatException here, unlike
                // Excel, which accepts them.
                return new Range(Sheet, Row + Convert.ToInt32(cell1) - 1, Column + Convert.ToInt32(cell2) - 1, 1, 1);
            }
        }

        /// <summary>
        /// One cell's value, or a 1-based object[,] for a block; numbers come back as double. Set
        /// takes a 2-D array of any lower bounds.
        /// </summary>
        public dynamic Value2
        {
            get
            {
                if (Height == 1 && Width == 1)
                {
                    return Get(Row, Column);
                }
                var values = (object[,])Array.CreateInstance(typeof(object), new[] { Height, Width }, new[] { 1, 1 });
                for (int i = 0; i < Height; i++)
                    for (int j = 0; j < Width; j++)
                        values[i + 1, j + 1] = Get(Row + i, Column + j);
                return values;
            }
            set
            {
                var values = value as Array;
                if (values == null)
                {
                    // A single value is written only to the top-left cell here, unlike Excel,
                    // which writes it into every cell of the range.
                    Set(Row, Column, value);
                    return;
                }
                // Cells beyond a smaller array keep their old values here, unlike Excel, which
                // fills them with #N/A.
                for (int i = 0; i < Math.Min(Height, values.GetLength(0)); i++)
                    for (int j = 0; j < Math.Min(Width, values.GetLength(1)); j++)
                        Set(Row + i, Column + j, values.GetValue(values.GetLowerBound(0) + i, values.GetLowerBound(1) + j));
            }
        }

        public void Select()
        {
        }

        /// <summary>
        /// Every argument is ignored and a new filter replaces any earlier one, unlike Excel, which
        /// filters the rows by them.
        /// </summary>
        public object AutoFilter(object field, object criteria1, XlAutoFilterOperator op, object criteria2, object visibleDropDown)
        {
            Sheet.AutoFilter = new AutoFilter();
            return true;
        }

        private object Get(int row, int column)
        {
            return Sheet.Values.TryGetValue(Tuple.Create(row, column), out var value) ? value : null;
        }

        private void Set(int row, int column, object value)
        {
            var key = Tuple.Create(row, column);
            if (value == null || value as string == "")
            {
                Sheet.Values.Remove(key);
            }
            else
            {
                Sheet.Values[key] = value is string || value is bool ? value : Convert.ToDouble(value);
            }
        }
    }
}
