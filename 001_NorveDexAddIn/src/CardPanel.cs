using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace NorveDex.AddIn
{
    // ============================================================
    // 圆角白卡片（淡边 + 左侧色条）：权限查询卡片与对话框键值行共用
    // ============================================================
    internal class CardPanel : Panel
    {
        public Color AccentColor = Color.FromArgb(0xCB, 0xD5, 0xE1);

        internal Color FillColor = Color.White;
        internal Color BorderColor = UiTheme.LineColor;

        public CardPanel()
        {
            // User painting with a transparent back colour and double buffering lets the
            // rounded card show the content background at its corners without flicker.
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
        }

        public void ApplyTheme(NorveDex.Platform.Contracts.ThemeSettings s)
        {
            if (s == null) return;
            FillColor = Color.FromArgb(s.CardBack);
            BorderColor = Color.FromArgb(s.CardBorder);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // 白卡底 + 淡边
            using (GraphicsPath path = UiTheme.RoundedPath(new Rectangle(0, 0, Width - 1, Height - 1), 9))
            {
                using (SolidBrush fill = new SolidBrush(FillColor))
                    g.FillPath(fill, path);
                using (Pen border = new Pen(BorderColor, 1))
                    g.DrawPath(border, path);
            }

            // 左侧色条（与圆角裁切）
            using (GraphicsPath bar = UiTheme.RoundedPath(new Rectangle(0, 0, 14, Height - 1), 9))
            {
                // The clip is saved and restored so the rounded bar clip does not cut off
                // base.OnPaint or child painting.
                Region old = g.Clip;
                g.SetClip(bar);
                using (SolidBrush bb = new SolidBrush(AccentColor))
                    g.FillRectangle(bb, 0, 0, 5, Height);
                g.Clip = old;
            }
            base.OnPaint(e);
        }
    }
}
