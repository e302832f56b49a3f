/*
 * Formats area and message into one "[Theme] area: message" line on the debug output, so callers
 * only pass the two parts.
 */
using System.Diagnostics;

namespace NorveDex.Ui.Framework.Ui.Theme
{
    /// <summary>
    /// 主题诊断跟踪：仅 DEBUG 构建输出，发布构建中调用（含参数拼接）被编译器移除。
    /// </summary>
    internal static class ThemeDiag
    {
        [Conditional("DEBUG")]
        public static void Trace(string area, string message)
        {
            Debug.WriteLine("[Theme] " + area + ": " + message);
        }
    }
}
