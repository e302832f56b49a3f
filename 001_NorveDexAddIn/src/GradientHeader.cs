using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using NorveDex.Platform.Contracts;

namespace NorveDex.AddIn
{
    /// <summary>
    /// 无边框窗体的渐变顶栏：图标字 + 标题 + 副标题 + 关闭 ✕；按住空白处拖动所在窗体。
    /// </summary>
    internal class GradientHeader : Panel
    {
        [DefaultValue(null)] public string Title { get; set; }
        [DefaultValue(null)] public string Subtitle { get; set; }
        /// <summary>标题左侧的单个字形（如 "→"、"✓"），空则不画。</summary>
        [DefaultValue(null)] public string IconChar { get; set; }
        public Color FromColor { get; set; } = UiTheme.BrandFrom;
        public Color ToColor { get; set; } = UiTheme.BrandTo;

        /// <summary>点击 ✕ 时触发；无人订阅时直接关闭所在窗体。</summary>
        public event EventHandler CloseClicked;

        public GradientHeader()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        }

        public void ApplyTheme(ThemeSettings s)
        {
            if (s == null) return;
            FromColor = Color.FromArgb(s.HeaderFrom);
            ToColor = Color.FromArgb(s.HeaderTo);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (LinearGradientBrush lg = new LinearGradientBrush(
                new Rectangle(0, 0, Width, Height), FromColor, ToColor, 15f))
            {
                g.FillRectangle(lg, 0, 0, Width, Height);
            }
            // Alpha 38 keeps the decorative circles faint over the gradient. Both circles extend
            // past the header and are cut off by its bounds.
            using (var dec = new SolidBrush(Color.FromArgb(38, 255, 255, 255)))
            {
                g.FillEllipse(dec, Width - 150, -80, 240, 240);
                g.FillEllipse(dec, Width - 60, 30, 140, 140);
            }
            using (Pen pen = new Pen(Color.FromArgb(60, 255, 255, 255), 1))
                g.DrawLine(pen, 0, Height - 1, Width, Height - 1);

            // 图标字（可空）：半透明圆底 + 白色字形，标题右移让位
            int textX = 26;
            if (!string.IsNullOrEmpty(IconChar))
            {
                Rectangle iconR = new Rectangle(24, (Height - 44) / 2, 44, 44);
                using (var ib = new SolidBrush(Color.FromArgb(46, 255, 255, 255)))
                    g.FillEllipse(ib, iconR);
                using (Font icf = new Font("微软雅黑", 16f, FontStyle.Bold))
                using (var tb = new SolidBrush(Color.White))
                using (StringFormat isf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString(IconChar, icf, tb, iconR, isf);
                textX = 82;
            }

            using (Font titleFont = new Font("微软雅黑", 17f, FontStyle.Bold))
            using (var tb = new SolidBrush(Color.White))
                g.DrawString(Title ?? "", titleFont, tb, textX, 20);
            using (Font subFont = new Font("微软雅黑", 9f))
            using (var sb = new SolidBrush(Color.FromArgb(210, 255, 255, 255)))
                g.DrawString(Subtitle ?? "", subFont, sb, textX + 2, 56);

            // 关闭 ×
            Rectangle closeR = new Rectangle(Width - 40, 20, 28, 28);
            using (Font cf = new Font("微软雅黑", 11f, FontStyle.Bold))
            using (var cb = new SolidBrush(Color.FromArgb(210, 255, 255, 255)))
            {
                StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                g.DrawString("✕", cf, cb, closeR, sf);
            }
            base.OnPaint(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            // The right 44 px of the top 52 px cover the ✕ drawn in OnPaint at x from Width-40 to
            // Width-12 and y from 20 to 48. A press there closes instead of starting a drag.
            if (e.X >= Width - 44 && e.Y <= 52)
            {
                var handler = CloseClicked;
                if (handler != null) handler(this, EventArgs.Empty);
                else FindForm()?.Close();
                return;
            }
            Form form = FindForm();
            // Only Win32NT has user32; elsewhere the press leaves the window where it is.
            if (form == null || Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            // Hands the press to the window as a caption press, so the system drags the window.
            NativeMethods.ReleaseCapture();
            NativeMethods.SendMessage(form.Handle, NativeMethods.WM_NCLBUTTONDOWN, (IntPtr)NativeMethods.HTCAPTION, IntPtr.Zero);
        }
    }
}
