/*
 * Gets the host Application object from an IHostProxy and builds a plain-text environment report
 * by reading its properties late-bound through ComReflect. Report stops early with a short report
 * when the proxy is null or no Application can be obtained. Otherwise it lists name, version,
 * window handle, workbook count, active sheet, selection address and row count. With full=true it
 * appends WriteProbe's one-line result. Every failure becomes a report line instead of an
 * exception reaching the caller.
 */
using System;
using System.Text;
using NorveDex.HostAbstraction.Com;
using NorveDex.Platform.Contracts;

namespace NorveDex.HostAbstraction
{
    /// <summary>「唯一宿主桥」公共壳——内置管理分组用它取宿主。
    /// 对 VBA 等价：与 clsToolkitAppGateway 同一角色。</summary>
    public static class HostChannel
    {
        /// <summary>取宿主 Application 透传（失败返回 null）。
        /// host 为空或 GetHostApplication 抛异常 → 返回 null，调用方需判空降级。</summary>
        public static object TryGetApplication(IHostProxy host)
        {
            if (host == null) return null;
            // Any exception from the proxy is swallowed, so callers see a null result either way.
            try { return host.GetHostApplication(); }
            catch { return null; }
        }

        /// <summary>环境自检报告（通用版）：逐项读取宿主信息，可放心全选复制发。
        /// full=true 额外做一次「把选区左上角单元格写回原值」的写通道探测（仍不覆盖原值）。
        /// 全程走 ComReflect，探测异常不致抛崩，记入报告即可。</summary>
        public static string Report(IHostProxy host, bool full)
        {
            var sb = new StringBuilder();
            sb.AppendLine("ToolKit · 环境自检");
            sb.AppendLine("─────────────────────");

            // 1) 宿主代理是否已注入
            if (host == null)
            {
                sb.AppendLine("宿主代理：✗ 未注入");
                return sb.ToString();
            }
            sb.AppendLine("宿主代理：✓ 已注入");

            // 2) Application 晚绑定通道
            object app = TryGetApplication(host);
            if (app == null)
            {
                sb.AppendLine("Application 通道：✗ host.GetHostApplication() 返回 null");
                sb.AppendLine("→ 该通道不可用，命令型功能无法操作工作表。");
                return sb.ToString();
            }
            // The runtime type name of the returned object is added to the report to show what
            // kind of object the channel produced.
            sb.AppendLine("Application 通道：✓ 已取得对象（" + app.GetType().FullName + "）");

            // 3) 逐项只读探测（整体 try/catch 兜底）
            try
            {
                // These reads share one try, so an exception in any of them ends the remaining
                // lines, and a single exception line is appended instead.
                object wbs = ComReflect.Default.GetProp(app, "Workbooks");
                object ws  = ComReflect.Default.GetProp(app, "ActiveSheet");
                object sel = ComReflect.Default.GetProp(app, "Selection");
                sb.AppendLine("Name（兼容名）：" + Or(ComReflect.Default.Text(app, "Name")));
                sb.AppendLine("Version：      " + Or(ComReflect.Default.Text(app, "Version")));
                sb.AppendLine("Hwnd：         " + Or(ComReflect.Default.Text(app, "Hwnd")));
                sb.AppendLine("打开的工作簿： " + ComReflect.Default.Int(wbs, "Count") + " 个");
                sb.AppendLine("活动工作表：   " + Or(ComReflect.Default.Text(ws, "Name")));
                sb.AppendLine("当前选区：     " + Or(ComReflect.Default.Text(sel, "Address")));
                // The row count is read in two steps, Selection.Rows and then Rows.Count.
                sb.AppendLine("选区行数：     " + ComReflect.Default.Int(ComReflect.Default.GetProp(sel, "Rows"), "Count"));
            }
            catch (Exception ex) { sb.AppendLine("逐项探测异常：" + ex.GetType().Name + " — " + ex.Message); }

            // 4) 写通道热探测（把选区左上角单元格的值原样写回，不改任何真实数据）
            if (full)
            {
                sb.AppendLine();
                sb.AppendLine("写通道探测（把「选区左上角单元格」的值原样写回，不改数据）：");
                sb.AppendLine("  " + WriteProbe(app));
            }
            return sb.ToString();
        }

        /// <summary>热探测：仅把选区左上角 (1,1) 单元格的值「原样写回」，绝不覆盖原值。</summary>
        public static string WriteProbe(object appObj)
        {
            try
            {
                object sel  = ComReflect.Default.GetProp(appObj, "Selection");
                // Cells(1,1) is indexed relative to the selection, so for a selection of B2:D5
                // this is B2.
                object cell = ComReflect.Default.GetProp(sel, "Cells", new object[] { 1, 1 });
                // 防公式被写成常量：含公式时跳过写，避免破坏原始公式
                object hasFormula = ComReflect.Default.GetProp(cell, "HasFormula");
                // A null HasFormula reply counts as no formula, so the probe goes on.
                if (hasFormula != null && Convert.ToBoolean(hasFormula))
                    return "跳过（单元格含公式，避免公式被写成常量）";
                string addr = ComReflect.Default.Text(cell, "Address");
                object value = ComReflect.Default.GetProp(cell, "Value2");
                // Text written back is parsed again by the host, so "001" or "1/2" in a General cell
                // would turn into a number or a date; text cells are skipped like formula cells.
                if (value is string)
                    return "跳过（单元格为文本，写回会被宿主重新解析）";
                // The probe writes only non-formula, non-text values, writing the value it just
                // read back to the same cell.
                ComReflect.Default.SetProp(cell, "Value2", value); // 原样写回，不改变数据
                object reread = ComReflect.Default.GetProp(cell, "Value2");
                string before = ValueText(value), after = ValueText(reread);
                // The values are compared as text: a cell holding 3.5 gives "3.5 → 3.5" and
                // reports the channel usable, while any difference is reported as an unexpected
                // change.
                return "✓ 写入成功 " + addr + "：" + before + " → " + after + (before == after ? "（值未变，通道可用）" : "（值异常变化）");
            }
            catch (Exception ex)
            {
                return "✗ 写通道失败：" + ex.GetType().Name + " — " + ex.Message;
            }
        }

        private static string Or(string s) { return string.IsNullOrEmpty(s) ? "(空)" : s; }
        /// <summary>
        /// Null, and a conversion that yields null, both show as the empty marker.
        /// </summary>
        private static string ValueText(object v) { return v == null ? "(空)" : (Convert.ToString(v) ?? "(空)"); }
    }
}
