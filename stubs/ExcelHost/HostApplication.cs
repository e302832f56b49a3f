// Stand-in for Excel: the application object handed to ExcelDnaUtil.Application, with just what
// the add-in reads by late binding. One workbook, one sheet; the selected cell is the selection.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ExcelHost
{
    public class HostApplication
    {
        private readonly Form _window;

        internal HostApplication(Form window)
        {
            _window = window;
            Hwnd = window.Handle.ToInt32();
            ActiveWorkbook = new Workbook();
            Workbooks = new Workbooks(ActiveWorkbook);
            ActiveWindow = new Window(Hwnd);
        }

        /// <summary>
        /// Fixed values: Excel reports its own product name and its actual version here.
        /// </summary>
        public string Name { get { return "ExcelHost"; } }
        public string Version { get { return "16.0"; } }
        public int Hwnd { get; private set; }
        public Workbooks Workbooks { get; private set; }
        public Workbook ActiveWorkbook { get; private set; }
        public Worksheet ActiveSheet { get { return ActiveWorkbook.ActiveSheet; } }
        public Window ActiveWindow { get; private set; }
        public Range Selection { get { return ActiveSheet.Selection; } }

        /// <summary>关闭宿主窗口（AutoClose 随之执行）</summary>
        public void Quit()
        {
            _window.BeginInvoke(new Action(_window.Close));
        }
    }

    public class Workbooks
    {
        private readonly List<Workbook> _books = new List<Workbook>();

        internal Workbooks(Workbook first)
        {
            _books.Add(first);
        }

        public int Count { get { return _books.Count; } }
    }

    public class Workbook
    {
        internal Workbook()
        {
            ActiveSheet = new Worksheet("Sheet1");
        }

        public string Name { get { return "Book1"; } }
        public Worksheet ActiveSheet { get; private set; }
    }

    public class Window
    {
        internal Window(int hwnd)
        {
            Hwnd = hwnd;
        }

        public int Hwnd { get; private set; }
    }

    public class Worksheet
    {
        private readonly object _lock = new object();
        private readonly Dictionary<long, object> _values = new Dictionary<long, object>();
        private readonly HashSet<long> _formulas = new HashSet<long>();

        internal Worksheet(string name)
        {
            Name = name;
            Selection = new Range(this, 1, 1, 1, 1);
        }

        public string Name { get; private set; }
        public Range Selection { get; internal set; }

        /// <summary>单元格值变化（行、列，1 起）</summary>
        internal event Action<int, int> CellChanged;

        public Range Range(string address)
        {
            // Only A1-style cells and rectangles, with optional $, are accepted. Excel's Range
            // also takes names, whole rows or columns, and unions, which throw ArgumentException
            // here.
            var m = Regex.Match(address ?? "", @"^\$?([A-Za-z]+)\$?(\d+)(?::\$?([A-Za-z]+)\$?(\d+))?$");
            if (!m.Success) throw new ArgumentException("无效地址：" + address);
            int r1 = int.Parse(m.Groups[2].Value), c1 = ColumnNumber(m.Groups[1].Value);
            int r2 = m.Groups[3].Success ? int.Parse(m.Groups[4].Value) : r1;
            int c2 = m.Groups[3].Success ? ColumnNumber(m.Groups[3].Value) : c1;
            if (r1 < 1 || r2 < 1) throw new ArgumentException("无效地址：" + address);
            return new Range(this, Math.Min(r1, r2), Math.Min(c1, c2), Math.Max(r1, r2), Math.Max(c1, c2));
        }

        internal object GetValue(int row, int col)
        {
            lock (_lock)
            {
                object v;
                return _values.TryGetValue(Key(row, col), out v) ? v : null;
            }
        }

        internal bool HasFormula(int row, int col)
        {
            lock (_lock) return _formulas.Contains(Key(row, col));
        }

        internal void SetValue(int row, int col, object value, bool formula)
        {
            lock (_lock)
            {
                if (value == null) _values.Remove(Key(row, col));
                else _values[Key(row, col)] = value;
                if (formula) _formulas.Add(Key(row, col));
                else _formulas.Remove(Key(row, col));
            }
            var h = CellChanged;
            if (h != null) h(row, col);
        }

        internal static string ColumnName(int col)
        {
            var s = "";
            for (; col > 0; col = (col - 1) / 26) s = (char)('A' + (col - 1) % 26) + s;
            return s;
        }

        private static int ColumnNumber(string letters)
        {
            int n = 0;
            foreach (var ch in letters.ToUpperInvariant()) n = n * 26 + (ch - 'A' + 1);
            return n;
        }

        private static long Key(int row, int col)
        {
            return ((long)row << 20) | (uint)col;
        }
    }

    public class Range
    {
        private readonly Worksheet _sheet;
        private readonly int _r1, _c1, _r2, _c2;

        internal Range(Worksheet sheet, int r1, int c1, int r2, int c2)
        {
            _sheet = sheet;
            _r1 = r1; _c1 = c1; _r2 = r2; _c2 = c2;
        }

        internal int Row { get { return _r1; } }
        internal int Column { get { return _c1; } }

        public string Address
        {
            get
            {
                var a = "$" + Worksheet.ColumnName(_c1) + "$" + _r1;
                return _r1 == _r2 && _c1 == _c2 ? a : a + ":$" + Worksheet.ColumnName(_c2) + "$" + _r2;
            }
        }

        public int Count { get { return (_r2 - _r1 + 1) * (_c2 - _c1 + 1); } }

        public RangeRows Rows { get { return new RangeRows(_r2 - _r1 + 1); } }

        /// <summary>
        /// A multi-cell range always gives false here. Excel gives true when all cells hold
        /// formulas, false when none do, and null when they are mixed.
        /// </summary>
        public bool HasFormula { get { return _r1 == _r2 && _c1 == _c2 && _sheet.HasFormula(_r1, _c1); } }

        /// <summary>单格为标量，多格为 1 起的二维数组</summary>
        public object Value
        {
            get
            {
                if (_r1 == _r2 && _c1 == _c2) return _sheet.GetValue(_r1, _c1);
                var arr = Array.CreateInstance(typeof(object), new[] { _r2 - _r1 + 1, _c2 - _c1 + 1 }, new[] { 1, 1 });
                for (int r = _r1; r <= _r2; r++)
                    for (int c = _c1; c <= _c2; c++)
                        arr.SetValue(_sheet.GetValue(r, c), r - _r1 + 1, c - _c1 + 1);
                return arr;
            }
            set
            {
                // An array smaller than the range throws here, whereas Excel fills the cells
                // beyond the array with #N/A.
                var arr = value as Array;
                for (int r = _r1; r <= _r2; r++)
                    for (int c = _c1; c <= _c2; c++)
                        _sheet.SetValue(r, c, arr != null
                            ? arr.GetValue(arr.GetLowerBound(0) + r - _r1, arr.GetLowerBound(1) + c - _c1)
                            : value, false);
            }
        }

        public object Value2
        {
            // Value2 returns exactly Value here. In Excel the two differ for dates and currency,
            // which Value converts and Value2 gives as plain numbers.
            get { return Value; }
            set { Value = value; }
        }

        /// <summary>Cells(r, c)，相对本区域左上角</summary>
        [IndexerName("Cells")]
        public Range this[int row, int column]
        {
            get { return new Range(_sheet, _r1 + row - 1, _c1 + column - 1, _r1 + row - 1, _c1 + column - 1); }
        }
    }

    public class RangeRows
    {
        internal RangeRows(int count)
        {
            Count = count;
        }

        public int Count { get; private set; }
    }
}
