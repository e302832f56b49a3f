/*
 * Provides one ready-made renderer per supported control kind, each wrapping a delegate that
 * forwards to GlobalTheme or OwnerDrawController. The generic Renderer class does the type check
 * and fills in default settings. Each delegate therefore receives a correctly typed control and
 * non-null settings, together with the context's Force flag.
 */
using System;
using System.Windows.Forms;
using NorveDex.Platform.Contracts;

namespace NorveDex.Ui.Framework.Ui.Theme.Render
{
    /// <summary>
    /// 内置渲染器：逐类控件的涂色沿用 GlobalTheme 中的专属方法，
    /// 列表类控件交给 OwnerDrawController 自绘。Button 仅在 Force 时改外观。
    /// </summary>
    public static class StandardRenderers
    {
        /// <summary>
        /// Buttons keep their own look unless Force is set.
        /// </summary>
        public static readonly IThemeRenderer Button = new Renderer<Button>(ControlKind.Button,
            (c, s, force) => { if (force) GlobalTheme.ApplyButton(c, s); });
        public static readonly IThemeRenderer DataGridView = new Renderer<DataGridView>(ControlKind.DataGridView,
            (c, s, force) => GlobalTheme.ApplyDataGridView(c, s));
        public static readonly IThemeRenderer PropertyGrid = new Renderer<PropertyGrid>(ControlKind.PropertyGrid,
            (c, s, force) => GlobalTheme.ApplyPropertyGrid(c, s));
        public static readonly IThemeRenderer ListView = new Renderer<ListView>(ControlKind.ListView,
            (c, s, force) => GlobalTheme.ApplyListView(c, s));
        public static readonly IThemeRenderer ToolStrip = new Renderer<ToolStrip>(ControlKind.ToolStrip,
            (c, s, force) => GlobalTheme.ApplyToolStrip(c, s));
        /// <summary>
        /// MenuStrip and StatusStrip derive from ToolStrip, so they reuse ApplyToolStrip.
        /// </summary>
        public static readonly IThemeRenderer MenuStrip = new Renderer<MenuStrip>(ControlKind.MenuStrip,
            (c, s, force) => GlobalTheme.ApplyToolStrip(c, s));
        public static readonly IThemeRenderer StatusStrip = new Renderer<StatusStrip>(ControlKind.StatusStrip,
            (c, s, force) => GlobalTheme.ApplyToolStrip(c, s));
        public static readonly IThemeRenderer ContextMenuStrip = new Renderer<ContextMenuStrip>(ControlKind.ContextMenuStrip,
            (c, s, force) => GlobalTheme.ApplyContextMenuStrip(c, s));
        public static readonly IThemeRenderer MonthCalendar = new Renderer<MonthCalendar>(ControlKind.MonthCalendar,
            (c, s, force) => GlobalTheme.ApplyMonthCalendar(c, s));
        public static readonly IThemeRenderer ProgressBar = new Renderer<ProgressBar>(ControlKind.ProgressBar,
            (c, s, force) => GlobalTheme.ApplyProgressBar(c, s));
        public static readonly IThemeRenderer TabPage = new Renderer<TabPage>(ControlKind.TabPage,
            (c, s, force) => GlobalTheme.ApplyTabPage(c, s));
        public static readonly IThemeRenderer DomainUpDown = new Renderer<DomainUpDown>(ControlKind.DomainUpDown,
            (c, s, force) => GlobalTheme.ApplyDomainUpDown(c, s));
        /// <summary>
        /// TreeView gets only a background colour, with Force passed through.
        /// </summary>
        public static readonly IThemeRenderer TreeView = new Renderer<TreeView>(ControlKind.TreeView,
            (c, s, force) => GlobalTheme.ApplyBackColor(c, s, force));
        /// <summary>
        /// ComboBox and ListBox receive no colour calls here; the settings are ignored and only
        /// owner drawing is attached.
        /// </summary>
        public static readonly IThemeRenderer ComboBox = new Renderer<ComboBox>(ControlKind.ComboBox,
            (c, s, force) => OwnerDrawController.EnsureAttached(c, ControlKind.ComboBox));
        /// <summary>
        /// CheckedListBox derives from ListBox, so this renderer's CanHandle also accepts a
        /// CheckedListBox.
        /// </summary>
        public static readonly IThemeRenderer ListBoxRenderer = new Renderer<ListBox>(ControlKind.ListBox,
            (c, s, force) => OwnerDrawController.EnsureAttached(c, ControlKind.ListBox));
        public static readonly IThemeRenderer CheckedListBox = new Renderer<CheckedListBox>(ControlKind.CheckedListBox,
            (c, s, force) =>
            {
                // Colours are applied before owner drawing is attached.
                GlobalTheme.ApplyCheckedListBox(c, s);
                OwnerDrawController.EnsureAttached(c, ControlKind.CheckedListBox);
            });

        /// <summary>
        /// 控件类型不符时不处理；Settings 为 null 时按默认主题。
        /// </summary>
        private sealed class Renderer<T> : IThemeRenderer where T : Control
        {
            private readonly ControlKind _kind;
            private readonly Action<T, ThemeSettings, bool> _apply;

            public Renderer(ControlKind kind, Action<T, ThemeSettings, bool> apply)
            {
                _kind = kind;
                _apply = apply;
            }

            public ControlKind Kind { get { return _kind; } }

            /// <summary>
            /// The is-test also accepts subclasses of T.
            /// </summary>
            public bool CanHandle(Control c) { return c is T; }

            public void Apply(Control c, ThemeRenderContext ctx)
            {
                var t = c as T;
                // A control of the wrong type or a null context is ignored silently.
                if (t == null || ctx == null) return;
                // Null settings fall back to ThemeSettings.GetDefault().
                _apply(t, ctx.Settings ?? ThemeSettings.GetDefault(), ctx.Force);
            }
        }
    }
}
