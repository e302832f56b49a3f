/*
 * Walks WinForms control trees and sends each descendant through three steps in order: the generic
 * DirectPaintScheduler pass, a type-specific renderer from ThemeRendererRegistry, and
 * GlobalTheme.CustomControlHook. ApplyTree sets a Form root's background and then styles all
 * descendants, but does not run the three steps on the root itself; HandleControlAdded covers that
 * for newly added controls. Exceptions from each step are swallowed per control, so one failing
 * control does not stop the walk. PaintBackground and Refresh are separate helpers for drawing and
 * invalidating.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using NorveDex.Platform.Contracts;

namespace NorveDex.Ui.Framework.Ui.Theme.Render
{
    /// <summary>
    /// 主题渲染层对外主入口（静态类）。
    /// 对控件树分派 DirectPaintScheduler、ThemeRendererRegistry 中的渲染器以及 GlobalTheme.CustomControlHook。
    /// </summary>
    public static class ThemeRenderLayer
    {
        /// <summary>
        /// The static constructor runs before any member of this class is first used, so Get in
        /// ApplyControl always sees the built-in renderers.
        /// </summary>
        static ThemeRenderLayer()
        {
            // 启动时确保内置渲染器已注册。
            ThemeRendererRegistry.EnsureBuiltIn();
        }

        /// <summary>获取当前主题（简化入口，等价于 GlobalTheme.Current）。</summary>
        public static ThemeSettings Current
        {
            get { return GlobalTheme.Current; }
        }

        /// <summary>
        /// 在 WinForms 控件上绘制当前主题背景：
        /// Form 用 WindowBack；非自绘容器用 ControlBack；其余用 WindowBack。
        /// </summary>
        public static void PaintBackground(Graphics g, Control control)
        {
            if (g == null) return;
            ThemeSettings settings = Current ?? ThemeSettings.GetDefault();
            Color windowBack = ThemePalette.WindowBack(settings);
            ThemeDiag.Trace("PaintBackground", "ctrl=" + control.GetType().FullName
                + " theme=" + (settings == null ? "(null)" : settings.Name)
                + " isDefault=" + (settings == null ? "?" : settings.IsDefault().ToString())
                + " winArgb=" + windowBack.ToArgb()
                + " backColor=" + control.BackColor.ToArgb());
            // Order of cases: a Form gets WindowBack, a container that does not paint itself gets
            // ControlBack, and a self-painting control falls through to WindowBack.
            if (control is Form)
            {
                g.Clear(windowBack);
                return;
            }
            if (!DirectPaintScheduler.IsUserPaintContainer(control))
            {
                g.Clear(ThemePalette.ControlBack(settings));
                return;
            }
            g.Clear(windowBack);
        }

        /// <summary>
        /// 对指定 Control 及其所有子控件执行主题渲染。
        /// </summary>
        /// <param name="root">Form 或任意 Control</param>
        /// <param name="s">主题</param>
        /// <param name="force">true 强制应用（Default 也渲绘）；false 尊重 IsDefault 跳过。</param>
        public static void ApplyTree(Control root, ThemeSettings s, bool force)
        {
            if (root == null || s == null) return;
            // With a default theme and no force, nothing changes at all. GlobalTheme.ApplyTo, by
            // contrast, still restyles buttons in that case.
            if (!force && s.IsDefault()) return;
            // Form 本体背景先设置为 WindowBack。
            ApplyFormBackground(root, s);
            ApplyNode(root, s, force);
        }

        /// <summary>
        /// 设置顶层 Form 背景色（类型检查 + 直接设置属性）。
        /// </summary>
        private static void ApplyFormBackground(Control root, ThemeSettings s)
        {
            Form form = root as Form;
            if (form == null) return;
            try { form.BackColor = ThemePalette.WindowBack(s); }
            catch { }
        }

        // ---- 核心枚举 + 分派 + 递归 ----
        private static void ApplyNode(Control parent, ThemeSettings s, bool force)
        {
            foreach (Control child in parent.Controls)
            {
                // Pre-order walk: each child is styled before its own children, so renderers for
                // nested controls see their parent already themed.
                ApplyControl(child, s, force);
                ApplyNode(child, s, force);
            }
        }

        /// <summary>
        /// 单个控件应用：DirectPaintScheduler 通用处理 + 渲染器注册表分派 + 业务端扩展钩子。
        /// </summary>
        private static void ApplyControl(Control c, ThemeSettings s, bool force)
        {
            if (c == null) return;
            try { DirectPaintScheduler.ApplyGeneric(c, s, force); }
            catch { }
            // 渲染器分派
            ThemeRenderContext ctx = new ThemeRenderContext(s, force);
            IThemeRenderer renderer = ThemeRendererRegistry.Get(c);
            if (renderer != null)
            {
                try { renderer.Apply(c, ctx); }
                catch { }
            }
            // 业务端扩展钩子
            System.Action<Control, ThemeSettings> hook = GlobalTheme.CustomControlHook;
            if (hook != null)
            {
                try { hook(c, s); }
                catch { }
            }
        }

        /// <summary>
        /// 重绘指定根 Control（Form 或任意容器）。
        /// recursive=true 时递归所有子控件。
        /// </summary>
        public static void Refresh(Control root, bool recursive)
        {
            if (root == null) return;
            // Only controls with a created, visible window are invalidated. Children are still
            // visited when recursive is true, even if the parent was skipped.
            if (root.IsHandleCreated && root.Visible)
            {
                try { root.Invalidate(true); }  // true = 连子控件一起失效
                catch { }
            }
            if (!recursive) return;
            foreach (Control c in root.Controls)
            {
                Refresh(c, true);
            }
        }

        /// <summary>
        /// 新增控件时按当前主题应用（Default 主题跳过）。
        /// </summary>
        public static void HandleControlAdded(Control added)
        {
            if (added == null) return;
            try
            {
                // Current 为 null 或 Default 时跳过
                ThemeSettings cur = Current;
                if (cur == null || cur.IsDefault()) return;
                // ApplyTree styles only the descendants, so the added control goes through
                // ApplyControl first.
                ApplyControl(added, cur, false);
                ApplyTree(added, cur, false);
            }
            catch { }
        }
    }
}
