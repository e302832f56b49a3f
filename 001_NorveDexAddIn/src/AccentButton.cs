/*
 * Draws a rounded button in one of two styles: a solid left-to-right gradient fill, or a ghost
 * style with a light fill and an outline. Entering and leaving the button with the mouse sets a
 * hover flag and forces a repaint, and OnPaint reads that flag to pick its colours. A disabled
 * button is drawn with reduced alpha. ApplyTheme replaces all colours from theme settings and
 * repaints.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace NorveDex.AddIn
{
    // ============================================================
    // 扁平按钮（渐变填充；Ghost = 白底描边的次要按钮）
    // ============================================================
    public class AccentButton : Control
    {
        /// <summary>
        /// Set only by the mouse enter and leave handlers and read only by OnPaint; each change is
        /// followed by Invalidate so the new state is drawn at once.
        /// </summary>
        private bool _hover;
        /// <summary>次要样式：白底 + FromColor 描边与文字。</summary>
        public bool Ghost { get; set; }
        /// <summary>文字左侧的小图标（可空）。</summary>
        public Image Image { get; set; }
        /// <summary>
        /// These defaults hold until ApplyTheme overwrites all five fields; FromColor also colours
        /// the ghost outline, tint and text.
        /// </summary>
        internal Color FromColor = UiTheme.BrandFrom;
        internal Color ToColor = UiTheme.BrandTo;
        internal Color SolidFore = Color.White;
        internal Color HoverFrom = Color.FromArgb(0x3F, 0x7A, 0xFF);
        internal Color HoverTo = Color.FromArgb(0x6E, 0xA2, 0xFF);

        public AccentButton()
        {
            // With UserPaint and AllPaintingInWmPaint, OnPaint draws the whole surface, and double
            // buffering keeps it from flickering. SupportsTransparentBackColor is needed for the
            // transparent BackColor set next, so the parent shows through outside the rounded
            // corners.
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            this.BackColor = Color.Transparent;
            this.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// A null settings object leaves every colour unchanged. Color.FromArgb(int) reads a packed
        /// ARGB value, so a theme value whose top byte is zero draws fully transparent.
        /// </summary>
        public void ApplyTheme(NorveDex.Platform.Contracts.ThemeSettings s)
        {
            if (s == null) return;
            FromColor = Color.FromArgb(s.BrandPrimary);
            ToColor = Color.FromArgb(s.BrandSecondary);
            SolidFore = Color.FromArgb(s.ButtonText);
            HoverFrom = Color.FromArgb(s.ButtonHoverBack);
            // Both hover ends use the same colour, so the hover fill becomes a flat colour
            // rather than a gradient.
            HoverTo = Color.FromArgb(s.ButtonHoverBack);
            Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            _hover = true;
            Invalidate();
            base.OnMouseEnter(e);
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            _hover = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The hover pair only affects the gradient of a solid button; a ghost button signals
            // hover through its tinted fill instead.
            Color from = _hover ? HoverFrom : FromColor;
            Color to = _hover ? HoverTo : ToColor;
            // A disabled button is drawn at half strength.
            int alpha = Enabled ? 255 : 110;
            // Ghost text takes the brand colour because the fill behind it is light; solid text
            // takes SolidFore. Both get the disabled alpha.
            Color fore = Color.FromArgb(alpha, Ghost ? FromColor : SolidFore);
            // The path uses Width-1 and Height-1 so the one-pixel outline stays inside the client
            // area. The corner radius is 8.
            using (GraphicsPath path = UiTheme.RoundedPath(new Rectangle(0, 0, Width - 1, Height - 1), 8))
            {
                if (Ghost)
                {
                    // The hover tint is FromColor at alpha 24 out of 255, which is a faint wash
                    // over the light base.
                    using (SolidBrush fill = new SolidBrush(_hover ? Color.FromArgb(24, FromColor) : Color.White))
                        g.FillPath(fill, path);
                    using (Pen border = new Pen(Color.FromArgb(alpha, FromColor), 1))
                        g.DrawPath(border, path);
                }
                else
                {
                    // The brush rectangle spans the full control and uses a 0° angle, so the
                    // colour runs from `from` on the left edge to `to` on the right edge.
                    using (LinearGradientBrush lg = new LinearGradientBrush(new Rectangle(0, 0, Width, Height),
                        Color.FromArgb(alpha, from), Color.FromArgb(alpha, to), 0f))
                        g.FillPath(lg, path);
                }
            }
            RectangleF textR = new RectangleF(0, 0, Width, Height);
            if (Image != null)
            {
                // Icon on the left, text centred in the rest.
                int sz = Math.Min(16, Height - 8);
                // The icon is at most 16 pixels and keeps a 4-pixel margin vertically. For Height
                // 36, sz is 16, drawn at y 10; for Height 20, sz is 12.
                g.DrawImage(Image, new Rectangle(8, (Height - sz) / 2, sz, sz));
                // Text is centred in the space right of the icon. With sz 16 the text box starts
                // at x 24 and is Width-24 wide.
                textR = new RectangleF(8 + sz, 0, Width - 8 - sz, Height);
            }
            // The font is fixed here and ignores the control's Font property.
            using (Font f = new Font("微软雅黑", 9.5f, FontStyle.Bold))
            using (SolidBrush tb = new SolidBrush(fore))
            {
                StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                g.DrawString(Text, f, tb, textR, sf);
            }
        }
    }
}
