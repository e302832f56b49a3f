/*
 * Holds the process-wide theme and paints WinForms control trees with its colours. Current creates
 * the default theme on first read, and SetCurrent replaces it, falling back to the default when
 * given null. ApplyTo is the entry point. When the theme is the default and force is off, it only
 * restyles buttons. Otherwise it hands the whole tree to ThemeRenderLayer.ApplyTree. The internal
 * per-type painters each copy ThemeSettings colour fields, which are ARGB integers, onto one
 * control type's properties, and CustomControlHook is a shared static slot that callers fill to
 * extend styling.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using NorveDex.Ui.Framework.Ui.Theme.Render;
using NorveDex.Platform.Contracts;

/*
 * [职责] 宿主全局主题门面
 * [类型] 工具
 * [约定] 门面：Current/SetCurrent/ApplyTo/CustomControlHook；
 *        实际渲染由 Render 子命名空间的 ThemeRenderLayer.ApplyTree 完成。
 */
namespace NorveDex.Ui.Framework.Ui.Theme
{
    /// <summary>
    /// 宿主全局主题门面（GlobalTheme）。
    /// 职责：保存当前 ThemeSettings，并对 Form / Control 树应用主题。
    /// </summary>
    public static class GlobalTheme
    {
        /// <summary>
        /// 自定义控件回调：对控件树中的每个控件调用，供业务端扩展主题处理。
        /// </summary>
        public static Action<Control, ThemeSettings> CustomControlHook;

        /// <summary>
        /// Backing field for Current; null means no theme has been chosen yet, and the Current
        /// getter fills it on demand.
        /// </summary>
        private static ThemeSettings _current;

        /// <summary>
        /// 获取当前全局主题，第一次访问时自动创建 Default 并全局缓存。
        /// 使用方式：`GlobalTheme.Current.WindowBack`。
        /// </summary>
        public static ThemeSettings Current
        {
            get
            {
                // Lazy creation means reading Current never needs SetCurrent to have been called
                // first.
                if (_current == null)
                {
                    _current = ThemeSettings.GetDefault();
                }
                return _current;
            }
        }

        /// <summary>
        /// 设置当前全局主题；传入 null 时回退为 Default。
        /// </summary>
        public static void SetCurrent(ThemeSettings settings)
        {
            // A null argument installs a fresh default instead of clearing the field, so a later
            // read of Current takes the default path rather than seeing null.
            _current = settings ?? ThemeSettings.GetDefault();
            // The trace shows both the resolved theme and the argument, so "(null-arg)" in the log
            // marks a reset to default.
            ThemeDiag.Trace("SetCurrent", "name=" + (_current == null ? "(null)" : _current.Name)
                + " isDefault=" + (_current == null ? "?" : _current.IsDefault().ToString())
                + " from=" + (settings == null ? "(null-arg)" : settings.Name));
        }

        /// <summary>
        /// 对指定 Control（Form 或容器）应用当前全局主题。
        /// 若当前主题为 Default 且未强制，仅对按钮应用主题色。
        /// </summary>
        public static void ApplyTo(Control root, bool force = false)
        {
            ThemeSettings s = Current;
            if (s == null) return;
            // Example: ThemeBootstrap.OnIdle calls ApplyTo(form) without force. With the default
            // theme, only buttons become flat and theme-coloured, and every other control keeps
            // its native look.
            if (!force && s.IsDefault())
            {
                ApplyButtonsOnly(root, s);
                return;
            }
            ApplyTo(root, s, force);
        }

        /// <summary>
        /// 对指定 Control（Form 或容器）应用指定的 `ThemeSettings`，由 ThemeRenderLayer.ApplyTree 完成渲染。
        /// </summary>
        public static void ApplyTo(Control root, ThemeSettings s, bool force = false)
        {
            if (root == null || s == null) return;
            // The same default check runs in this overload, so a caller that passes a default
            // ThemeSettings directly gets buttons-only styling unless it sets force, as
            // ReapplyAllForced does.
            if (!force && s.IsDefault())
            {
                ApplyButtonsOnly(root, s);
                return;
            }
            // Full styling of the root's form background and every descendant is done by the
            // render layer, not by this class.
            ThemeRenderLayer.ApplyTree(root, s, force);
        }

        private static void ApplyButtonsOnly(Control root, ThemeSettings s)
        {
            // Visits the root first and then each child, depth first, restyling every Button found
            // at any level and leaving all other control types unchanged.
            if (root == null || s == null) return;
            Button btn = root as Button;
            if (btn != null)
            {
                // BackColor is only drawn when UseVisualStyleBackColor is false, and
                // FlatAppearance colours only take effect in Flat style, so both settings come
                // before the colours.
                btn.UseVisualStyleBackColor = false;
                btn.FlatStyle = FlatStyle.Flat;
                // Border width 0 removes the outline; ApplyButton instead keeps the border and
                // colours it with BorderLine.
                btn.FlatAppearance.BorderSize = 0;
                btn.BackColor = System.Drawing.Color.FromArgb(s.ButtonBack);
                btn.ForeColor = System.Drawing.Color.FromArgb(s.ButtonText);
                btn.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(s.ButtonHoverBack);
                // The pressed state reuses BrandPrimary, the same colour used for grid headers and
                // calendar titles.
                btn.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(s.BrandPrimary);
            }

            foreach (Control child in root.Controls)
            {
                ApplyButtonsOnly(child, s);
            }
        }

        private static void ApplyFormBackground(Control root, ThemeSettings s)
        {
            Form form = root as Form;
            if (form == null) return;
            form.BackColor = System.Drawing.Color.FromArgb(s.WindowBack);
        }

        /// <summary>
        /// 递归遍历控件树并对每个控件应用颜色/字体。
        /// </summary>
        private static void ApplyToControlTree(Control parent, ThemeSettings s, bool force)
        {
            foreach (Control c in parent.Controls)
            {
                ApplyToSingle(c, s, force);
                ApplyToControlTree(c, s, force);
            }
        }

        private static void ApplyToSingle(Control c, ThemeSettings s, bool force)
        {
            if (c == null) return;

            ApplyForeColor(c, s, force);
            ApplyBackColor(c, s, force);
            ApplyFontSize(c, s);

            DataGridView dgv = c as DataGridView;
            if (dgv != null && force)
            {
                ApplyDataGridView(dgv, s);
            }

            Button btn = c as Button;
            if (btn != null && force)
            {
                ApplyButton(btn, s);
            }

            PropertyGrid pg = c as PropertyGrid;
            if (pg != null)
            {
                ApplyPropertyGrid(pg, s);
            }

            ListView lv = c as ListView;
            if (lv != null)
            {
                ApplyListView(lv, s);
            }

            ToolStrip ts = c as ToolStrip;
            if (ts != null)
            {
                ApplyToolStrip(ts, s);
            }

            MonthCalendar mc = c as MonthCalendar;
            if (mc != null)
            {
                ApplyMonthCalendar(mc, s);
            }

            ContextMenuStrip cms = c as ContextMenuStrip;
            if (cms != null)
            {
                ApplyContextMenuStrip(cms, s);
            }

            CheckedListBox clb = c as CheckedListBox;
            if (clb != null)
            {
                ApplyCheckedListBox(clb, s);
            }

            DomainUpDown dud = c as DomainUpDown;
            if (dud != null)
            {
                ApplyDomainUpDown(dud, s);
            }

            TabPage tpg = c as TabPage;
            if (tpg != null)
            {
                ApplyTabPage(tpg, s);
            }

            ProgressBar pbar = c as ProgressBar;
            if (pbar != null)
            {
                ApplyProgressBar(pbar, s);
            }

            // 自定义控件回调
            Action<Control, ThemeSettings> hook = CustomControlHook;
            if (hook != null)
            {
                try { hook(c, s); } catch { }
            }
        }

        private static void ApplyForeColor(Control c, ThemeSettings s, bool force)
        {
            if (c is TextBox || c is RichTextBox || c is ComboBox || c is ListBox ||
                c is CheckBox || c is RadioButton || c is DateTimePicker || c is NumericUpDown ||
                c is Label || c is LinkLabel || c is GroupBox ||
                c is Button || c is MaskedTextBox ||
                c is TreeView || c is ListView || c is MonthCalendar || c is PropertyGrid)
            {
                c.ForeColor = System.Drawing.Color.FromArgb(s.TextPrimary);
            }
        }

        internal static void ApplyBackColor(Control c, ThemeSettings s, bool force)
        {
            // The first matching type wins and returns, so order matters. Text-entry controls,
            // PictureBox and ProgressBar get ControlBack, and DataGridView is skipped. Types not
            // listed in any branch, such as Label or Button, keep their BackColor.
            if (c is TextBox) { c.BackColor = System.Drawing.Color.FromArgb(s.ControlBack); return; }
            if (c is RichTextBox) { c.BackColor = System.Drawing.Color.FromArgb(s.ControlBack); return; }
            if (c is MaskedTextBox) { c.BackColor = System.Drawing.Color.FromArgb(s.ControlBack); return; }
            if (c is PictureBox) { c.BackColor = System.Drawing.Color.FromArgb(s.ControlBack); return; }
            if (c is ProgressBar) { c.BackColor = System.Drawing.Color.FromArgb(s.ControlBack); return; }
            if (c is DataGridView) { return; } // DataGridView 走专属方法

            TreeView tv = c as TreeView;
            if (tv != null)
            {
                // TreeView and ListView also get their text colour here, so their whole look is
                // set by this one call.
                tv.BackColor = System.Drawing.Color.FromArgb(s.ControlBack);
                tv.ForeColor = System.Drawing.Color.FromArgb(s.TextPrimary);
                // LineColor draws the connector lines between tree nodes.
                tv.LineColor = System.Drawing.Color.FromArgb(s.BorderLine);
                return;
            }

            ListView lv = c as ListView;
            if (lv != null)
            {
                lv.BackColor = System.Drawing.Color.FromArgb(s.ControlBack);
                lv.ForeColor = System.Drawing.Color.FromArgb(s.TextPrimary);
                return;
            }

            MonthCalendar mc = c as MonthCalendar;
            if (mc != null)
            {
                // ApplyMonthCalendar sets only title and trailing-day colours, so a
                // MonthCalendar's BackColor is not changed by this path.
                ApplyMonthCalendar(mc, s);
                return;
            }

            PropertyGrid pg = c as PropertyGrid;
            if (pg != null)
            {
                ApplyPropertyGrid(pg, s);
                return;
            }

            // 容器类控件：只给非自绘的容器改底色
            if (c is Panel || c is GroupBox || c is TabControl || c is SplitContainer || c is SplitterPanel)
            {
                // Panel also matches its subclasses, such as FlowLayoutPanel, TableLayoutPanel and
                // TabPage. A container that sets UserPaint draws its own background, so its
                // BackColor is left as it is.
                if (!IsUserPaintContainer(c))
                {
                    c.BackColor = System.Drawing.Color.FromArgb(s.ControlBack);
                }
            }
        }

        /// <summary>判断容器是否声明了 UserPaint 样式（用户自绘）。</summary>
        private static bool IsUserPaintContainer(Control c)
        {
            try
            {
                // GetStyle is protected on Control, so it is reached through the reflected
                // MethodInfo. If the lookup found nothing or the call throws, the answer is false,
                // and the container is treated as not self-painted and gets ControlBack.
                if (_getStyle == null) return false;
                // Invoke returns the bool result boxed as object, so it is unboxed here.
                return (bool)_getStyle.Invoke(c, new object[] { ControlStyles.UserPaint });
            }
            catch
            {
                return false;
            }
        }

        private static void ApplyFontSize(Control c, ThemeSettings s)
        {
            float scale = s.GetFontScale();
            if (scale <= 1.0001f) return;
            try
            {
                Font oldFont = c.Font;
                if (oldFont == null) return;
                float newSize = oldFont.Size * scale;
                c.Font = new Font(oldFont.FontFamily, newSize, oldFont.Style, oldFont.Unit, oldFont.GdiCharSet, oldFont.GdiVerticalFont);
            }
            catch { }
        }

        /// <summary>
        /// DataGridView 专属涂色。
        /// </summary>
        internal static void ApplyDataGridView(DataGridView dgv, ThemeSettings s)
        {
            // BackgroundColor fills the area outside the cells, such as the space below the last
            // row.
            dgv.BackgroundColor = System.Drawing.Color.FromArgb(s.WindowBack);
            // While header visual styles are on, the header cell style colours are ignored, so
            // this switch must be off for the next four lines to show.
            dgv.EnableHeadersVisualStyles = false;
            dgv.ColumnHeadersDefaultCellStyle.BackColor = System.Drawing.Color.FromArgb(s.BrandPrimary);
            dgv.ColumnHeadersDefaultCellStyle.ForeColor = System.Drawing.Color.FromArgb(s.ButtonText);
            // The selection colours match the normal header colours, so selecting a column does
            // not recolour its header.
            dgv.ColumnHeadersDefaultCellStyle.SelectionBackColor = System.Drawing.Color.FromArgb(s.BrandPrimary);
            dgv.ColumnHeadersDefaultCellStyle.SelectionForeColor = System.Drawing.Color.FromArgb(s.ButtonText);
            dgv.RowsDefaultCellStyle.BackColor = System.Drawing.Color.FromArgb(s.ControlBack);
            dgv.RowsDefaultCellStyle.ForeColor = System.Drawing.Color.FromArgb(s.TextNormal);
            dgv.RowsDefaultCellStyle.SelectionBackColor = System.Drawing.Color.FromArgb(s.SelectedBack);
            dgv.RowsDefaultCellStyle.SelectionForeColor = System.Drawing.Color.FromArgb(s.TextPrimary);
            // AlternatingRowsDefaultCellStyle applies to odd-index rows (1, 3, 5…), giving a
            // two-tone stripe against ControlBack.
            dgv.AlternatingRowsDefaultCellStyle.BackColor = System.Drawing.Color.FromArgb(s.RowAlternate);
            dgv.AlternatingRowsDefaultCellStyle.ForeColor = System.Drawing.Color.FromArgb(s.TextNormal);
            dgv.GridColor = System.Drawing.Color.FromArgb(s.BorderLine);
        }

        /// <summary>
        /// Button 专属涂色。
        /// 仅在 force=true（强制应用）时调用，防止破坏普通按钮的原生外观。
        /// </summary>
        internal static void ApplyButton(Button btn, ThemeSettings s)
        {
            // Flat style is needed for the FlatAppearance colours below. Unlike ApplyButtonsOnly,
            // the border is kept and coloured BorderLine.
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(s.BorderLine);
            btn.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(s.ButtonHoverBack);
            btn.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(s.BrandPrimary);
            btn.BackColor = System.Drawing.Color.FromArgb(s.ButtonBack);
            btn.ForeColor = System.Drawing.Color.FromArgb(s.ButtonText);
        }

        internal static void ApplyPropertyGrid(PropertyGrid pg, ThemeSettings s)
        {
            // The help pane under the grid uses the window colour, while the grid area uses the
            // control colour.
            pg.HelpBackColor = System.Drawing.Color.FromArgb(s.WindowBack);
            pg.HelpForeColor = System.Drawing.Color.FromArgb(s.TextNormal);
            pg.BackColor = System.Drawing.Color.FromArgb(s.ControlBack);
            pg.CategoryForeColor = System.Drawing.Color.FromArgb(s.TextPrimary);
            pg.ViewBackColor = System.Drawing.Color.FromArgb(s.ControlBack);
            pg.ViewForeColor = System.Drawing.Color.FromArgb(s.TextPrimary);
            pg.LineColor = System.Drawing.Color.FromArgb(s.BorderLine);
        }

        internal static void ApplyListView(ListView lv, ThemeSettings s)
        {
            lv.BackColor = System.Drawing.Color.FromArgb(s.ControlBack);
            lv.ForeColor = System.Drawing.Color.FromArgb(s.TextPrimary);
        }

        internal static void ApplyToolStrip(ToolStrip ts, ThemeSettings s)
        {
            ts.BackColor = System.Drawing.Color.FromArgb(s.ControlBack);
            ts.ForeColor = System.Drawing.Color.FromArgb(s.TextNormal);
            // Only the strip's direct Items are visited, so sub-items inside a menu item's
            // drop-down are not recoloured here.
            foreach (ToolStripItem item in ts.Items)
            {
                item.BackColor = System.Drawing.Color.FromArgb(s.ControlBack);
                item.ForeColor = System.Drawing.Color.FromArgb(s.TextNormal);
            }
        }

        internal static void ApplyMonthCalendar(MonthCalendar mc, ThemeSettings s)
        {
            // The title bar uses the same BrandPrimary/ButtonText pair as grid headers. Trailing
            // days, which belong to the neighbouring months, use TextWeak.
            System.Drawing.Color buttonFore = System.Drawing.Color.FromArgb(s.ButtonText);
            System.Drawing.Color buttonBack = System.Drawing.Color.FromArgb(s.BrandPrimary);
            mc.TitleBackColor = buttonBack;
            mc.TitleForeColor = buttonFore;
            mc.TrailingForeColor = System.Drawing.Color.FromArgb(s.TextWeak);
        }

        internal static void ApplyContextMenuStrip(ContextMenuStrip cms, ThemeSettings s)
        {
            cms.BackColor = System.Drawing.Color.FromArgb(s.ControlBack);
            // Context menus use TextPrimary, while ToolStrip uses TextNormal.
            cms.ForeColor = System.Drawing.Color.FromArgb(s.TextPrimary);
            foreach (ToolStripItem item in cms.Items)
            {
                item.BackColor = System.Drawing.Color.FromArgb(s.ControlBack);
                item.ForeColor = System.Drawing.Color.FromArgb(s.TextPrimary);
            }
        }

        internal static void ApplyCheckedListBox(CheckedListBox clb, ThemeSettings s)
        {
            clb.BackColor = System.Drawing.Color.FromArgb(s.ControlBack);
            clb.ForeColor = System.Drawing.Color.FromArgb(s.TextPrimary);
        }

        internal static void ApplyDomainUpDown(DomainUpDown dud, ThemeSettings s)
        {
            dud.BackColor = System.Drawing.Color.FromArgb(s.ControlBack);
            dud.ForeColor = System.Drawing.Color.FromArgb(s.TextPrimary);
        }

        internal static void ApplyTabPage(TabPage tpg, ThemeSettings s)
        {
            // Tab pages get SelectedBack rather than ControlBack, which sets them apart from the
            // surrounding containers.
            tpg.BackColor = System.Drawing.Color.FromArgb(s.SelectedBack);
            tpg.ForeColor = System.Drawing.Color.FromArgb(s.TextPrimary);
        }

        internal static void ApplyProgressBar(ProgressBar pb, ThemeSettings s)
        {
            pb.BackColor = System.Drawing.Color.FromArgb(s.ControlBack);
            // ProgressBar has no managed bar-colour property, so the colour is sent as a Win32
            // message. ToWin32 turns the Color into a COLORREF (0x00BBGGRR) without alpha. Reading
            // pb.Handle creates the native window if it does not exist yet.
            SendMessage(pb.Handle, PBM_SETBARCOLOR, System.IntPtr.Zero, (System.IntPtr)System.Drawing.ColorTranslator.ToWin32(System.Drawing.Color.FromArgb(s.SuccessFrom)));
        }

        /// <summary>
        /// PBM_SETBARCOLOR is WM_USER (0x400) + 9.
        /// </summary>
        private const int PBM_SETBARCOLOR = 0x409;

        /// <summary>
        /// Plain user32 SendMessage with pointer-sized wParam and lParam, used only for the
        /// progress-bar colour.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Control.GetStyle 非公开成员，用于判断容器是否声明了 UserPaint 样式（即用户自绘），
        /// 这类控件自身承担了背景绘制，全局 BackColor 不应强行覆盖。
        /// </summary>
        private static readonly System.Reflection.MethodInfo _getStyle =
            typeof(Control).GetMethod("GetStyle",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
    }
}
