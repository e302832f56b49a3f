/*
 * Makes combo boxes, list boxes and checked list boxes that still use normal drawing paint their
 * rows in theme colors. EnsureAttached checks the control's type and DrawMode, switches it to
 * fixed owner-draw, and subscribes one of three DrawItem handlers. Each handler reads the current
 * theme on every paint. It resolves the row text through the list control, then fills the row
 * background and draws the text; the checked-list handler also draws its own check box. A weak
 * table records which controls have been hooked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using NorveDex.Platform.Contracts;

namespace NorveDex.Ui.Framework.Ui.Theme.Render
{
    /// <summary>
    /// Switches combo boxes, list boxes and checked list boxes that honour it to fixed owner-draw
    /// so their rows use theme colors. Each control is hooked at most once, tracked by weak
    /// reference.
    /// </summary>
    public static class OwnerDrawController
    {
        /// <summary>
        /// Keys are held weakly, so hooked controls can still be collected. The stored value is
        /// always null; only the key's presence matters.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, object> _attached
            = new ConditionalWeakTable<Control, object>();

        public static void EnsureAttached(Control c, ControlKind kind)
        {
            if (c == null) return;
            try
            {
                object already;
                // Returning here for a control that is already recorded keeps a second call from
                // subscribing the same handler twice.
                if (_attached.TryGetValue(c, out already)) return;

                switch (kind)
                {
                    case ControlKind.ComboBox:
                        var cb = c as ComboBox;
                        if (cb == null) return;
                        // A control already set to any owner-draw mode is left alone, because it
                        // may draw its own items.
                        if (cb.DrawMode != DrawMode.Normal) return;
                        cb.DrawMode = DrawMode.OwnerDrawFixed;
                        cb.DrawItem += OnComboBoxDrawItem;
                        break;
                    case ControlKind.ListBox:
                        var lb = c as ListBox;
                        if (lb == null) return;
                        if (lb.DrawMode != DrawMode.Normal) return;
                        lb.DrawMode = DrawMode.OwnerDrawFixed;
                        lb.DrawItem += OnListBoxDrawItem;
                        break;
                    case ControlKind.CheckedListBox:
                        var clb = c as CheckedListBox;
                        if (clb == null) return;
                        if (clb.DrawMode != DrawMode.Normal) return;
                        clb.DrawMode = DrawMode.OwnerDrawFixed;
                        // A stock CheckedListBox ignores DrawMode and never raises DrawItem, so it
                        // is neither hooked nor recorded.
                        if (clb.DrawMode != DrawMode.OwnerDrawFixed) return;
                        clb.DrawItem += OnCheckedListBoxDrawItem;
                        break;
                    default:
                        return;
                }

                // Only reached after a handler is subscribed. Every early return above skips this,
                // so a control that was rejected can be tried again on a later call. Any exception
                // is swallowed by the empty catch.
                _attached.Add(c, null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Falls back to the default settings when the render layer has no current theme, so
        /// painting always has colors.
        /// </summary>
        private static ThemeSettings Current
        {
            get { return ThemeRenderLayer.Current ?? ThemeSettings.GetDefault(); }
        }

        /// <summary>
        /// Returns an empty string for a missing list or an out-of-range index, so a paint raised
        /// while items are changing draws a blank row instead of throwing. GetItemText applies the
        /// control's DisplayMember and formatting.
        /// </summary>
        private static string ItemText(ListControl ctl, int index)
        {
            var items = GetItems(ctl);
            if (items == null || index < 0 || index >= items.Count) return string.Empty;
            return ctl.GetItemText(items[index]);
        }

        /// <summary>
        /// A CheckedListBox derives from ListBox, so it is handled by the ListBox branch.
        /// </summary>
        private static IList GetItems(ListControl ctl)
        {
            var cb = ctl as ComboBox;
            if (cb != null) return cb.Items;
            var lb = ctl as ListBox;
            return lb == null ? null : lb.Items;
        }

        /// <summary>
        /// Selection takes priority over the stripe for the background, and disabled takes priority
        /// over selected for the text color. For an unselected, enabled row, index 3 gets
        /// RowAlternate and TextNormal, while index 4 gets ControlBack.
        /// </summary>
        private static void DrawRow(DrawItemEventArgs e, string text, int index)
        {
            var s = Current;
            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            bool disabled = (e.State & DrawItemState.Disabled) == DrawItemState.Disabled;

            Color back = selected ? ThemePalette.SelectedBack(s) : ThemePalette.ItemBack(s, index);
            Color fore = disabled ? ThemePalette.TextWeak(s)
                : (selected ? ThemePalette.TextPrimary(s) : ThemePalette.TextNormal(s));

            using (var bb = new SolidBrush(back))
                e.Graphics.FillRectangle(bb, e.Bounds);

            TextRenderer.DrawText(e.Graphics, text ?? string.Empty, e.Font, e.Bounds, fore,
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }

        private static void OnComboBoxDrawItem(object sender, DrawItemEventArgs e)
        {
            var cb = sender as ComboBox;
            if (cb == null) return;
            // Index -1 is the combo box's edit area, so the box's own Text is drawn there. The
            // index is clamped to 0, so that area always gets the even-row background.
            string text = e.Index < 0 ? cb.Text : ItemText(cb, e.Index);
            DrawRow(e, text, Math.Max(0, e.Index));
        }

        private static void OnListBoxDrawItem(object sender, DrawItemEventArgs e)
        {
            var lb = sender as ListBox;
            // A list box can raise DrawItem with index -1 (for example, an empty list with focus).
            // Nothing is drawn in that case.
            if (lb == null || e.Index < 0) return;
            DrawRow(e, ItemText(lb, e.Index), e.Index);
        }

        private static void OnCheckedListBoxDrawItem(object sender, DrawItemEventArgs e)
        {
            var clb = sender as CheckedListBox;
            if (clb == null || e.Index < 0) return;
            var s = Current;
            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            bool isChecked = clb.GetItemChecked(e.Index);
            bool disabled = (e.State & DrawItemState.Disabled) == DrawItemState.Disabled;

            using (var bb = new SolidBrush(selected ? ThemePalette.SelectedBack(s)
                : ThemePalette.ItemBack(s, e.Index)))
                e.Graphics.FillRectangle(bb, e.Bounds);

            // Keeps the box between 10 and 14 pixels. A row 18 high gives 14, a row 13 high gives
            // 10 (because 9 is raised to 10), and a row 30 high gives 14.
            int boxSize = Math.Min(14, Math.Max(10, e.Bounds.Height - 4));
            // Inset 2 px from the left and centred vertically. For an 18-high row with a 14-px
            // box, the box starts 2 px below the row top.
            var box = new Rectangle(e.Bounds.Left + 2, e.Bounds.Top + (e.Bounds.Height - boxSize) / 2, boxSize, boxSize);
            using (var pen = new Pen(disabled ? ThemePalette.TextWeak(s) : ThemePalette.BorderLine(s)))
                e.Graphics.DrawRectangle(pen, box);

            if (isChecked)
            {
                using (var pen = new Pen(ThemePalette.BrandPrimary(s), 2f))
                {
                    // Draws a two-stroke tick inside the box. For a 14-px box at (2,2), the points
                    // are (5,8), (8,12) and (13,5).
                    int x1 = box.Left + 3, y1 = box.Top + box.Height / 2 - 1;
                    int x2 = box.Left + box.Width / 2 - 1, y2 = box.Bottom - 4;
                    int x3 = box.Right - 3, y3 = box.Top + 3;
                    e.Graphics.DrawLine(pen, x1, y1, x2, y2);
                    e.Graphics.DrawLine(pen, x2, y2, x3, y3);
                }
            }

            Color fore = disabled ? ThemePalette.TextWeak(s) : (selected ? ThemePalette.TextPrimary(s) : ThemePalette.TextNormal(s));
            // Text starts 4 px right of the box and stops 6 px short of the box's offset. For a
            // row 200 wide whose box ends 16 px in, the text area is 178 wide.
            var textBounds = new Rectangle(box.Right + 4, e.Bounds.Top,
                e.Bounds.Width - (box.Right - e.Bounds.Left) - 6, e.Bounds.Height);
            TextRenderer.DrawText(e.Graphics, ItemText(clb, e.Index), e.Font, textBounds, fore,
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }
    }
}
