/*
 * Classifies WinForms controls into ControlKind values and keeps a lock-guarded table of renderers
 * for each kind. Callers that find no renderer get a do-nothing fallback. The fallback class also
 * carries a static generic path that sets foreground, background and font size straight on a
 * control. Font sizes are computed from each control's first-seen size, so repeated theme changes
 * do not compound. A separate adapter rescales hosted forms by the theme's font scale. It
 * remembers the scale last applied to each form, so each call applies only the ratio between the
 * old and new scale.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using NorveDex.Platform.Contracts;

namespace NorveDex.Ui.Framework.Ui.Theme.Render
{
    public static class ControlKindFactory
    {
        /// <summary>
        /// Subclasses are tested before their bases: CheckedListBox before ListBox, the three strip
        /// kinds before ToolStrip, LinkLabel before Label, and TabPage and SplitterPanel before
        /// Panel. Moving a base test higher would classify its subclasses as the base kind. Null
        /// and unlisted types give Unknown.
        /// </summary>
        public static ControlKind KindOf(Control c)
        {
            if (c == null) return ControlKind.Unknown;
            if (c is Form) return ControlKind.Form;
            if (c is CheckedListBox) return ControlKind.CheckedListBox;
            if (c is ComboBox) return ControlKind.ComboBox;
            if (c is ListBox) return ControlKind.ListBox;
            if (c is DataGridView) return ControlKind.DataGridView;
            if (c is PropertyGrid) return ControlKind.PropertyGrid;
            if (c is ListView) return ControlKind.ListView;
            if (c is ContextMenuStrip) return ControlKind.ContextMenuStrip;
            if (c is MenuStrip) return ControlKind.MenuStrip;
            if (c is StatusStrip) return ControlKind.StatusStrip;
            if (c is ToolStrip) return ControlKind.ToolStrip;
            if (c is MonthCalendar) return ControlKind.MonthCalendar;
            if (c is ProgressBar) return ControlKind.ProgressBar;
            if (c is TabPage) return ControlKind.TabPage;
            if (c is TabControl) return ControlKind.TabControl;
            if (c is DomainUpDown) return ControlKind.DomainUpDown;
            if (c is NumericUpDown) return ControlKind.NumericUpDown;
            if (c is DateTimePicker) return ControlKind.DateTimePicker;
            if (c is CheckBox) return ControlKind.CheckBox;
            if (c is RadioButton) return ControlKind.RadioButton;
            if (c is Button) return ControlKind.Button;
            if (c is RichTextBox) return ControlKind.RichTextBox;
            if (c is MaskedTextBox) return ControlKind.MaskedTextBox;
            if (c is TextBox) return ControlKind.TextBox;
            if (c is LinkLabel) return ControlKind.LinkLabel;
            if (c is Label) return ControlKind.Label;
            if (c is PictureBox) return ControlKind.PictureBox;
            if (c is GroupBox) return ControlKind.GroupBox;
            if (c is SplitterPanel) return ControlKind.SplitterPanel;
            if (c is SplitContainer) return ControlKind.SplitContainer;
            if (c is Panel) return ControlKind.Panel;
            if (c is TreeView) return ControlKind.TreeView;
            return ControlKind.Unknown;
        }
    }

    public sealed class ThemeRenderContext
    {
        public ThemeSettings Settings { get; private set; }
        public bool Force { get; private set; }
        public ThemeRenderContext(ThemeSettings s, bool force)
        {
            Settings = s;
            Force = force;
        }
    }

    public static class ThemeRendererRegistry
    {
        /// <summary>
        /// Guarded by locking the dictionary itself. A later registration for the same kind
        /// replaces the earlier one.
        /// </summary>
        private static readonly Dictionary<ControlKind, IThemeRenderer> _renderers
            = new Dictionary<ControlKind, IThemeRenderer>();
        private static volatile bool _builtIn;

        public static void Register(ControlKind kind, IThemeRenderer renderer)
        {
            // Unknown and null renderers are ignored, so Unknown never has an entry and always
            // resolves to the fallback.
            if (kind == ControlKind.Unknown || renderer == null) return;
            lock (_renderers) _renderers[kind] = renderer;
        }

        public static void RegisterMany(params KeyValuePair<ControlKind, IThemeRenderer>[] items)
        {
            if (items == null) return;
            // Registers in array order, so if a kind appears twice, its last entry wins.
            for (int i = 0; i < items.Length; i++) Register(items[i].Key, items[i].Value);
        }

        public static IThemeRenderer TryGet(ControlKind kind)
        {
            lock (_renderers)
            {
                IThemeRenderer r;
                return _renderers.TryGetValue(kind, out r) ? r : null;
            }
        }

        /// <summary>
        /// Never returns null. Get does not call EnsureBuiltIn, so until that has run, only kinds
        /// registered by hand resolve to a real renderer.
        /// </summary>
        public static IThemeRenderer Get(Control c)
        {
            if (c == null) return DirectPaintScheduler.Instance;
            var r = TryGet(ControlKindFactory.KindOf(c));
            return r ?? DirectPaintScheduler.Instance;
        }

        /// <summary>
        /// Double-checked with a volatile flag, so the built-in set is registered once. The nested
        /// lock taken in Register is the same monitor, which is re-entrant. Built-ins replace any
        /// renderer registered earlier for those kinds; renderers registered afterwards replace the
        /// built-ins.
        /// </summary>
        public static void EnsureBuiltIn()
        {
            if (_builtIn) return;
            lock (_renderers)
            {
                if (_builtIn) return;
                RegisterBuiltIn();
                _builtIn = true;
            }
        }

        private static void RegisterBuiltIn()
        {
            Register(ControlKind.Button, StandardRenderers.Button);
            Register(ControlKind.DataGridView, StandardRenderers.DataGridView);
            Register(ControlKind.PropertyGrid, StandardRenderers.PropertyGrid);
            Register(ControlKind.ListView, StandardRenderers.ListView);
            Register(ControlKind.ToolStrip, StandardRenderers.ToolStrip);
            Register(ControlKind.MenuStrip, StandardRenderers.MenuStrip);
            Register(ControlKind.StatusStrip, StandardRenderers.StatusStrip);
            Register(ControlKind.ContextMenuStrip, StandardRenderers.ContextMenuStrip);
            Register(ControlKind.MonthCalendar, StandardRenderers.MonthCalendar);
            Register(ControlKind.ProgressBar, StandardRenderers.ProgressBar);
            Register(ControlKind.TabPage, StandardRenderers.TabPage);
            Register(ControlKind.DomainUpDown, StandardRenderers.DomainUpDown);
            Register(ControlKind.TreeView, StandardRenderers.TreeView);
            Register(ControlKind.ComboBox, StandardRenderers.ComboBox);
            Register(ControlKind.ListBox, StandardRenderers.ListBoxRenderer);
            Register(ControlKind.CheckedListBox, StandardRenderers.CheckedListBox);
        }
    }

    /// <summary>
    /// Null-object renderer that accepts any control and whose Apply does nothing. Real styling for
    /// unregistered controls goes through the static ApplyGeneric.
    /// </summary>
    public sealed class DirectPaintScheduler : IThemeRenderer
    {
        private DirectPaintScheduler() { }

        public static readonly DirectPaintScheduler Instance = new DirectPaintScheduler();

        public ControlKind Kind { get { return ControlKind.Unknown; } }
        public bool CanHandle(Control c) { return true; }
        public void Apply(Control c, ThemeRenderContext ctx) { }

        /// <summary>
        /// Sets foreground only for the listed types, then the background, then the font size.
        /// Types outside these lists, such as Form, are given only the font step.
        /// </summary>
        public static void ApplyGeneric(Control c, NorveDex.Platform.Contracts.ThemeSettings s, bool force)
        {
            if (c == null || s == null) return;

            if (c is TextBox || c is RichTextBox || c is ComboBox || c is ListBox
                || c is CheckBox || c is RadioButton || c is DateTimePicker
                || c is NumericUpDown || c is Label || c is LinkLabel
                || c is GroupBox || c is Button || c is MaskedTextBox
                || c is TreeView || c is ListView || c is MonthCalendar
                || c is PropertyGrid)
            {
                c.ForeColor = ThemePalette.TextPrimary(s);
            }

            BackColorOf(c, s);
            ApplyFontSize(c, s);
        }

        /// <summary>
        /// Stores each control's font size (as a boxed float) the first time it is seen. Every
        /// later scale is computed from that size rather than from the already-scaled font.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Control, object> _baseFontSizes
            = new System.Runtime.CompilerServices.ConditionalWeakTable<Control, object>();

        /// <summary>
        /// Looked up once through reflection because GetStyle is protected. If it is not found,
        /// IsUserPaintContainer always reports false.
        /// </summary>
        private static readonly System.Reflection.MethodInfo _getStyle
            = typeof(Control).GetMethod("GetStyle",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        /// <summary>
        /// The first matching branch wins. DataGridView is left untouched. TreeView and ListView
        /// also get foreground and line colors here. MonthCalendar and PropertyGrid are passed to
        /// their standard renderers with Force set to false. Any other type not listed keeps its
        /// background.
        /// </summary>
        private static void BackColorOf(Control c, NorveDex.Platform.Contracts.ThemeSettings s)
        {
            if (c is TextBox || c is RichTextBox || c is MaskedTextBox)
            {
                c.BackColor = ThemePalette.ControlBack(s);
                return;
            }

            if (c is PictureBox)
            {
                c.BackColor = ThemePalette.ControlBack(s);
                return;
            }

            if (c is ProgressBar)
            {
                c.BackColor = ThemePalette.ControlBack(s);
                return;
            }

            if (c is DataGridView)
            {
                return;
            }

            var treeView = c as TreeView;
            if (treeView != null)
            {
                treeView.BackColor = ThemePalette.ControlBack(s);
                treeView.ForeColor = ThemePalette.TextPrimary(s);
                treeView.LineColor = ThemePalette.BorderLine(s);
                return;
            }

            var listView = c as ListView;
            if (listView != null)
            {
                listView.BackColor = ThemePalette.ControlBack(s);
                listView.ForeColor = ThemePalette.TextPrimary(s);
                return;
            }

            var monthCalendar = c as MonthCalendar;
            if (monthCalendar != null)
            {
                StandardRenderers.MonthCalendar.Apply(monthCalendar, new ThemeRenderContext(s, false));
                return;
            }

            var propertyGrid = c as PropertyGrid;
            if (propertyGrid != null)
            {
                StandardRenderers.PropertyGrid.Apply(propertyGrid, new ThemeRenderContext(s, false));
                return;
            }

            if (c is Panel || c is GroupBox || c is TabControl
                || c is SplitContainer || c is SplitterPanel)
            {
                // A container whose own class paints its surface with UserPaint set keeps its
                // background unchanged.
                if (IsUserPaintContainer(c)) return;
                c.BackColor = ThemePalette.ControlBack(s);
            }
        }

        private static void ApplyFontSize(Control c, NorveDex.Platform.Contracts.ThemeSettings s)
        {
            try
            {
                float scale = s.GetFontScale();
                var current = c.Font;
                if (current == null) return;

                object stored;
                float baseSize;
                if (!_baseFontSizes.TryGetValue(c, out stored))
                {
                    baseSize = current.Size;
                    _baseFontSizes.Add(c, baseSize);
                }
                else
                {
                    baseSize = (float)stored;
                }

                // A scale at or just above 1 keeps the base size, so scales below 1 never shrink a
                // font. With a base of 9pt, a scale of 1.25 gives 11.25pt and a scale of 0.8 gives
                // 9pt.
                float target = scale <= 1.0001f ? baseSize : baseSize * scale;
                // Skips replacing the font when it is already within 0.01pt of the target, which
                // avoids a new Font and a relayout.
                if (Math.Abs(current.Size - target) < 0.01f) return;

                // Only the size changes; family, style, unit and character set are copied from the
                // current font. Any failure in this method is swallowed, and the font stays as it
                // was.
                c.Font = new System.Drawing.Font(
                    current.FontFamily,
                    target,
                    current.Style,
                    current.Unit,
                    current.GdiCharSet,
                    current.GdiVerticalFont);
            }
            catch
            {
            }
        }

        public static bool IsUserPaintContainer(Control c)
        {
            try
            {
                // A null control, a missing GetStyle, or any reflection failure counts as not
                // user-painted, so the container gets the theme background.
                if (c == null || _getStyle == null) return false;
                // Stock panels, group boxes and split containers have UserPaint on by default, so it
                // counts only where a class outside WinForms paints the surface in its own OnPaint.
                var onPaint = c.GetType().GetMethod("OnPaint", System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(PaintEventArgs) }, null);
                // On the runtime type, the lookup finds the most-derived override. Its declaring
                // assembly tells whether OnPaint was overridden outside WinForms.
                if (onPaint == null || onPaint.DeclaringType.Assembly == typeof(Control).Assembly) return false;
                return (bool)_getStyle.Invoke(c, new object[] { ControlStyles.UserPaint });
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Only forms derived from HostedFormContractBase are scaled. The last applied scale is kept
    /// weakly per form.
    /// </summary>
    internal static class FormScaleAdapter
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Form, object> _appliedScales
            = new System.Runtime.CompilerServices.ConditionalWeakTable<Form, object>();

        public static void Apply(Form form)
        {
            try
            {
                if (form == null) return;
                if (!(form is NorveDex.HostAbstraction.Ui.HostedFormContractBase)) return;
                // Takes the scale from GlobalTheme.Current and does nothing when no theme is set.
                // Exceptions from scaling are swallowed in both public overloads.
                var current = GlobalTheme.Current;
                if (current == null) return;
                Apply(form, current.GetFontScale());
            }
            catch
            {
            }
        }

        public static void Apply(Form form, NorveDex.Platform.Contracts.ThemeSettings s)
        {
            try
            {
                if (form == null || s == null) return;
                if (!(form is NorveDex.HostAbstraction.Ui.HostedFormContractBase)) return;
                Apply(form, s.GetFontScale());
            }
            catch
            {
            }
        }

        private static void Apply(Form form, float targetScale)
        {
            object stored;
            // A form not yet recorded is treated as unscaled (1.0). For example, a first call at
            // 1.25 scales by 1.25, a later call at 1.5 scales by 1.2, and a return to 1.0 scales
            // by 0.8.
            float current = _appliedScales.TryGetValue(form, out stored) ? (float)stored : 1.0f;

            float factor = targetScale / current;
            // A change within 0.1% is skipped, so repeated calls at the same scale do not add
            // rounding drift.
            if (factor > 0.999f && factor < 1.001f) return;

            // Layout is suspended across both resizes, and the finally block always resumes it
            // with a layout pass, even if scaling throws.
            form.SuspendLayout();
            try
            {
                var minimum = form.MinimumSize;
                // An empty MinimumSize means no constraint and is left as it is. Otherwise it is
                // scaled by the same factor before the form, so the constraint stays in proportion
                // with the new size.
                if (minimum != System.Drawing.Size.Empty)
                {
                    form.MinimumSize = new System.Drawing.Size(
                        Math.Max(0, (int)Math.Round(minimum.Width * factor)),
                        Math.Max(0, (int)Math.Round(minimum.Height * factor)));
                }
                form.Scale(new System.Drawing.SizeF(factor, factor));
            }
            finally
            {
                form.ResumeLayout(true);
            }

            // Add throws for a key that already exists, so the old entry is removed first. The
            // record is updated only after scaling completes.
            _appliedScales.Remove(form);
            _appliedScales.Add(form, targetScale);
        }
    }
}
