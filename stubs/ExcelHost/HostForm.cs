// Stand-in for Excel: the main window. Once it exists it starts the add-in as ExcelDna would
// (register [ExcelFunction] methods, AutoOpen on this UI thread, ribbon from GetCustomUI) and calls
// AutoClose when it closes. Script lines (stdin): click <id|tag>, =Name(args), select <address>, quit.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;
using ExcelDna.Integration.StandIn;

namespace ExcelHost
{
    public class HostForm : Form
    {
        private const int GridRows = 50, GridCols = 12;

        private readonly bool _readScript;
        private readonly TabControl _ribbonTabs = new TabControl { Dock = DockStyle.Top, Height = 120 };
        private readonly TextBox _nameBox = new TextBox { Dock = DockStyle.Left, Width = 90, Text = "A1" };
        private readonly TextBox _formulaBox = new TextBox { Dock = DockStyle.Fill };
        private readonly Panel _body = new Panel { Dock = DockStyle.Fill };
        private readonly DataGridView _grid = new DataGridView { Dock = DockStyle.Fill };
        private readonly StatusStrip _status = new StatusStrip();
        private readonly ToolStripStatusLabel _statusText = new ToolStripStatusLabel();
        private IExcelAddIn _addIn;
        private RibbonView _ribbon;
        private int _scriptDepth;
        private bool _quitRequested;

        public HostForm(bool readScript)
        {
            _readScript = readScript;
            Text = "ExcelHost（Excel 替身）- Book1";
            Width = 1100;
            Height = 720;

            var formulaBar = new Panel { Dock = DockStyle.Top, Height = 24 };
            formulaBar.Controls.Add(_formulaBox);
            formulaBar.Controls.Add(new Label { Text = "fx", Dock = DockStyle.Left, Width = 24, TextAlign = System.Drawing.ContentAlignment.MiddleCenter });
            formulaBar.Controls.Add(_nameBox);
            _formulaBox.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Report(Evaluate(_formulaBox.Text)); } };
            _nameBox.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Report(Select(_nameBox.Text)); } };

            _grid.AllowUserToAddRows = false;
            _grid.ColumnCount = GridCols;
            for (int c = 0; c < GridCols; c++) _grid.Columns[c].HeaderText = Worksheet.ColumnName(c + 1);
            _grid.RowCount = GridRows;
            for (int r = 0; r < GridRows; r++) _grid.Rows[r].HeaderCell.Value = (r + 1).ToString();
            _grid.CellEndEdit += OnCellEdited;
            _grid.SelectionChanged += OnGridSelection;
            _body.Controls.Add(_grid);

            _status.Items.Add(_statusText);
            Controls.Add(_body);
            Controls.Add(formulaBar);
            Controls.Add(_ribbonTabs);
            Controls.Add(_status);

            Shown += (s, e) => StartAddIn();
            FormClosed += (s, e) => StopAddIn();
        }

        public HostApplication Application { get; private set; }

        /// <summary>功能区视图（可按 id/tag 点击）</summary>
        public RibbonView Ribbon { get { return _ribbon; } }

        /// <summary>窗口已存在：按 ExcelDna 的顺序启动加载项</summary>
        internal void StartAddIn()
        {
            Application = new HostApplication(this);
            Application.ActiveSheet.CellChanged += OnCellChanged;
            HostBridge.Application = Application;
            HostBridge.ExcelVersion = 16.0;
            HostBridge.UiContext = SynchronizationContext.Current;
            HostBridge.TaskPaneContainer = _body;

            var assembly = typeof(NorveDex.AddIn.AddIn).Assembly;
            HostBridge.XllPath = assembly.Location;
            RegisterFunctions(assembly);

            // Only the first exported IExcelAddIn type is started, and an assembly without one
            // makes First throw. Excel-DNA starts every such type it finds.
            var addInType = assembly.GetExportedTypes().First(t => typeof(IExcelAddIn).IsAssignableFrom(t) && !t.IsAbstract);
            _addIn = (IExcelAddIn)Activator.CreateInstance(addInType);
            _addIn.AutoOpen();

            var ribbonType = assembly.GetExportedTypes().First(t => typeof(ExcelRibbon).IsAssignableFrom(t) && !t.IsAbstract);
            var ribbon = (ExcelRibbon)Activator.CreateInstance(ribbonType);
            _ribbon = new RibbonView(_ribbonTabs, ribbon, ribbon.GetCustomUI("Microsoft.Excel.Workbook"), Report);
            _ribbon.Load();
            Report("加载项已启动，已注册函数 " + HostBridge.Functions.Count + " 个");

            if (_readScript)
                new Thread(ReadScript) { IsBackground = true }.Start();
        }

        private void StopAddIn()
        {
            if (_addIn == null) return;
            // AutoClose runs whenever this window closes. Excel-DNA calls it only when the add-in
            // is removed through the Add-Ins dialog, not when Excel exits.
            _addIn.AutoClose();
            _addIn = null;
            // 宿主退出：不再交出应用对象、UI 线程和窗格区域
            HostBridge.Application = null;
            HostBridge.UiContext = null;
            HostBridge.TaskPaneContainer = null;
        }

        /// <summary>与 ExcelDna 一样登记公开类型里带 [ExcelFunction] 的公共静态方法</summary>
        private static void RegisterFunctions(Assembly assembly)
        {
            var methods = new List<MethodInfo>();
            var attrs = new List<object>();
            var argAttrs = new List<List<object>>();
            // Only methods marked with ExcelFunctionAttribute are registered. Without
            // ExplicitExports, Excel-DNA also registers other public static methods whose types it
            // supports.
            foreach (var type in assembly.GetExportedTypes())
                foreach (var m in type.GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    var attr = m.GetCustomAttribute<ExcelFunctionAttribute>();
                    if (attr == null) continue;
                    methods.Add(m);
                    attrs.Add(attr);
                    argAttrs.Add(m.GetParameters().Select(p => (object)p.GetCustomAttribute<ExcelArgumentAttribute>()).ToList());
                }
            ExcelIntegration.RegisterMethods(methods, attrs, argAttrs);
        }

        /// <summary>执行一行脚本命令，返回要输出的文字</summary>
        public string RunCommand(string line)
        {
            line = (line ?? "").Trim();
            if (line.Length == 0) return null;
            if (line.StartsWith("=")) return Evaluate(line);
            var sp = line.IndexOf(' ');
            var cmd = sp < 0 ? line : line.Substring(0, sp);
            var arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            switch (cmd)
            {
                case "click":
                    return _ribbon != null && _ribbon.Click(arg) ? "click " + arg : "未找到控件：" + arg;
                case "select":
                    return Select(arg);
                case "quit":
                    // 先关掉打开着的对话框；在对话框里收到时，等外层命令返回后再关主窗口
                    foreach (var f in System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f != this).ToList())
                        f.Close();
                    if (_scriptDepth > 1) _quitRequested = true;
                    else Close();
                    return "quit";
                default:
                    return "未知命令：" + line;
            }
        }

        /// <summary>=Name(args)：调用经 ExcelDna 替身注册的函数，结果写入选中单元格</summary>
        public string Evaluate(string formula)
        {
            string name;
            List<object> args;
            // Only a single call with literal arguments is understood. Unlike Excel's formula
            // engine, nested calls, cell references and operators all end as #NAME? or as text
            // arguments.
            if (!ParseFormula(formula, out name, out args)) return "#NAME?";
            var f = HostBridge.FindFunction(name);
            object result = f == null ? "#NAME?" : f.Invoke(args.ToArray());
            var text = FormatValue(result);
            var sel = Application.Selection;
            // An error result is stored as its display text, so reading the cell back gives a
            // string. In Excel the cell holds an error value, which a late-bound Value read
            // returns as an integer code.
            Application.ActiveSheet.SetValue(sel.Row, sel.Column, result is ExcelError ? text : result, true);
            return formula.Trim() + " → " + text;
        }

        /// <summary>select A1 / B2:C3</summary>
        public string Select(string address)
        {
            Range range;
            try { range = Application.ActiveSheet.Range(address); }
            catch (ArgumentException ex) { return ex.Message; }
            _grid.ClearSelection();
            for (int r = range.Row; r < range.Row + range.Rows.Count && r <= GridRows; r++)
                for (int c = range.Column; c < range.Column + range.Count / range.Rows.Count && c <= GridCols; c++)
                    _grid.Rows[r - 1].Cells[c - 1].Selected = true;
            Application.ActiveSheet.Selection = range;
            _nameBox.Text = range.Address.Replace("$", "");
            return "selection " + range.Address;
        }

        private void ReadScript()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                var l = line;
                if (IsDisposed) return;
                // 按顺序投递到 UI 线程；模态窗口打开时也会继续执行
                BeginInvoke(new Action(() =>
                {
                    string output;
                    _scriptDepth++;
                    try { output = RunCommand(l); }
                    finally { _scriptDepth--; }
                    if (output != null)
                    {
                        Console.Out.WriteLine(output);
                        Console.Out.Flush();
                        Report(output);
                    }
                    if (_quitRequested && _scriptDepth == 0) Close();
                }));
            }
        }

        private static bool ParseFormula(string formula, out string name, out List<object> args)
        {
            name = null;
            args = new List<object>();
            var s = (formula ?? "").Trim();
            if (!s.StartsWith("=")) return false;
            var open = s.IndexOf('(');
            if (open < 0 || !s.EndsWith(")")) return false;
            name = s.Substring(1, open - 1).Trim();
            var body = s.Substring(open + 1, s.Length - open - 2);
            if (body.Trim().Length == 0) return name.Length > 0;
            int i = 0;
            while (i <= body.Length)
            {
                while (i < body.Length && body[i] == ' ') i++;
                if (i < body.Length && body[i] == '"')
                {
                    var sb = new StringBuilder();
                    for (i++; i < body.Length; i++)
                    {
                        if (body[i] == '"' && i + 1 < body.Length && body[i + 1] == '"') { sb.Append('"'); i++; }
                        else if (body[i] == '"') { i++; break; }
                        else sb.Append(body[i]);
                    }
                    args.Add(sb.ToString());
                    while (i < body.Length && body[i] != ',') i++;
                }
                else
                {
                    var end = body.IndexOf(',', i);
                    if (end < 0) end = body.Length;
                    var token = body.Substring(i, end - i).Trim();
                    double d;
                    if (token.Length == 0) args.Add(null);
                    else if (token.Equals("TRUE", StringComparison.OrdinalIgnoreCase)) args.Add(true);
                    else if (token.Equals("FALSE", StringComparison.OrdinalIgnoreCase)) args.Add(false);
                    else if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) args.Add(d);
                    else args.Add(token);
                    i = end;
                }
                i++; // 跳过逗号
            }
            return name.Length > 0;
        }

        private static string FormatValue(object value)
        {
            if (value is ExcelError)
            {
                switch ((ExcelError)value)
                {
                    case ExcelError.ExcelErrorValue: return "#VALUE!";
                    case ExcelError.ExcelErrorNA: return "#N/A";
                }
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }

        private void OnCellEdited(object sender, DataGridViewCellEventArgs e)
        {
            var raw = Convert.ToString(_grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value);
            double d;
            object v = string.IsNullOrEmpty(raw) ? null
                : double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? (object)d : raw;
            Application.ActiveSheet.SetValue(e.RowIndex + 1, e.ColumnIndex + 1, v, false);
        }

        private void OnCellChanged(int row, int col)
        {
            // Cells outside the 50 by 12 grid keep their values in the sheet but, unlike in
            // Excel's full sheet, are never shown.
            if (row > GridRows || col > GridCols || IsDisposed) return;
            Action update = () => _grid.Rows[row - 1].Cells[col - 1].Value =
                FormatValue(Application.ActiveSheet.GetValue(row, col));
            if (InvokeRequired) BeginInvoke(update); else update();
        }

        private void OnGridSelection(object sender, EventArgs e)
        {
            if (Application == null || _grid.SelectedCells.Count == 0) return;
            var cells = _grid.SelectedCells.Cast<DataGridViewCell>().ToList();
            int r1 = cells.Min(c => c.RowIndex) + 1, r2 = cells.Max(c => c.RowIndex) + 1;
            int c1 = cells.Min(c => c.ColumnIndex) + 1, c2 = cells.Max(c => c.ColumnIndex) + 1;
            var address = Worksheet.ColumnName(c1) + r1 + (r1 == r2 && c1 == c2 ? "" : ":" + Worksheet.ColumnName(c2) + r2);
            Application.ActiveSheet.Selection = Application.ActiveSheet.Range(address);
            _nameBox.Text = address;
        }

        private void Report(string text)
        {
            if (IsDisposed) return;
            if (InvokeRequired) { BeginInvoke(new Action<string>(Report), text); return; }
            _statusText.Text = text;
        }
    }
}
