/*
 * Builds a borderless, rounded dialog that shows a PermissionQueryData snapshot: an overview card
 * with account, license state, host and loaded-plugin count, then one card per purchased plugin
 * with its level badge, license period and load status. The data constructor fills the scrollable
 * content panel once through BuildBody, which stacks cards top to bottom. It then applies any
 * custom colour overrides, with ApplyHeaderTheme handling the header gradient and footer line
 * separately. Header_Paint draws the login capsule on top of the header's own painting. The
 * rounded window region is recomputed whenever the form is shown or resized.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using NorveDex.Platform.Licensing;
using NorveDex.Platform.Theme;
using NorveDex.Ui.Framework.Ui.Theme;

namespace NorveDex.AddIn
{
    /// <summary>
    /// Snapshot that the form only reads; missing text fields are shown as "—" by the form.
    /// </summary>
    internal class PermissionQueryData
    {
        public string Username;
        public bool LoggedIn;
        public bool IsWps;
        /// <summary>
        /// Matched against fixed state words by StateColor to pick the colour of the overview
        /// value.
        /// </summary>
        public string LicenseStateText = "—";
        public string HostVersion = "—";
        public List<PermissionQueryItem> Items = new List<PermissionQueryItem>();
    }

    /// <summary>
    /// One purchased plugin; Level, EndDate, Loaded and Disabled together decide the status shown
    /// on its card.
    /// </summary>
    internal class PermissionQueryItem
    {
        public string PluginId;
        public string Name;
        /// <summary>
        /// Compared case-insensitively with "lifetime", which is never treated as expired, and
        /// passed to the level colour and name lookups.
        /// </summary>
        public string Level;
        public string StartDate;
        /// <summary>
        /// Compared as text against today's yyyy-MM-dd string, so it only orders correctly when
        /// stored in that same form.
        /// </summary>
        public string EndDate;
        public bool Loaded;
        public bool Disabled;
    }

    /// <summary>
    /// 权限查询窗口：展示账号、授权状态、已购插件的授权等级与到期情况。
    /// 无边框 + 圆角 + 渐变顶栏（蓝紫 <see cref="UiTheme"/>）。
    /// </summary>
    internal class PermissionQueryForm : Form
    {
        /// <summary>
        /// Set only by the data constructor, which replaces null with an empty instance so later
        /// reads of its fields need no null checks.
        /// </summary>
        private readonly PermissionQueryData _data;

        /// <summary>
        /// Parameterless form: builds the skeleton and applies the global theme outside design
        /// time, but adds no body content.
        /// </summary>
        public PermissionQueryForm()
        {
            InitializeComponent();
            if (DesignHostGuard.IsDesignTime) return;
            GlobalTheme.ApplyTo(this, false);
        }

        public PermissionQueryForm(PermissionQueryData data)
        {
            _data = data ?? new PermissionQueryData();
            InitializeComponent();

            // The footer's top border is painted by hand from _footerLineColor, so changing that
            // field only shows after the footer is invalidated.
            _footer.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen pen = new Pen(_footerLineColor, 1))
                    e.Graphics.DrawLine(pen, 0, 0, _footer.Width, 0);
            };
            _btnClose.Click += delegate { Close(); };

            // Must run after InitializeComponent, because it sizes cards from the content panel's
            // current client width.
            BuildBody();

            // 叠加「外观设置」中的自定义配色覆盖。
            var st = NorveDex.Platform.Theme.ThemeSettingsManager.Current;
            // Overrides are applied only when saved settings exist and differ from the defaults;
            // otherwise the designer colours stay.
            if (st != null && !st.IsDefault())
            {
                // The header gradient (GradientHeader) and footer line keep their own colours, so
                // they are set here separately from the control-wide theme.
                ApplyHeaderTheme(st);
                NorveDex.Ui.Framework.Ui.Theme.GlobalTheme.ApplyTo(this, st, false);
            }

            // Escape reaches this handler even when a child has focus, because KeyPreview is
            // enabled.
            KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Escape) Close();
            };
            // The region is cut to the form's current bounds, so it has to be rebuilt after every
            // resize, or the corners would clip wrongly.
            Shown += delegate { ApplyRoundedRegion(14); };
            Resize += delegate { ApplyRoundedRegion(14); };
        }

        /// <summary>把顶栏渐变 / 页脚线色换成自定义配色。</summary>
        public void ApplyHeaderTheme(NorveDex.Platform.Contracts.ThemeSettings s)
        {
            // Does nothing for null settings. BorderLine is read as an ARGB integer and becomes
            // the footer line colour on its next paint.
            if (s == null) return;
            // GradientHeader.ApplyTheme repaints the header itself.
            if (_header != null) _header.ApplyTheme(s);
            _footerLineColor = Color.FromArgb(s.BorderLine);
            if (_footer != null) _footer.Invalidate();
        }

        // ------------------------------------------------------------
        // 主体内容
        // ------------------------------------------------------------
        private void BuildBody()
        {
            // Clears any earlier children so that calling it again does not stack a second set of
            // cards.
            _content.Controls.Clear();
            const int pad = 20;
            // Cards span the content width minus 20 px on each side, with a floor of 200. For
            // example, a client width of 600 gives 560. The right anchors then let cards stretch
            // with the window.
            int cardWidth = Math.Max(200, _content.ClientSize.Width - pad * 2);
            int y = 16;

            // 总览卡片（用户 / 授权状态 / 宿主）
            Panel overview = BuildOverviewCard();
            overview.Location = new Point(pad, y);
            overview.Width = cardWidth;
            overview.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _content.Controls.Add(overview);
            // y is a running cursor: each block's height plus a gap is added to it, so blocks
            // stack without overlapping.
            y += overview.Height + 16;

            // 分组标题
            Label sectionTitle = new Label
            {
                Text      = "已购插件授权",
                Font      = new Font("微软雅黑", 9.5f, FontStyle.Bold),
                ForeColor = UiTheme.InkNormal,
                AutoSize  = true,
                Location  = new Point(pad + 2, y),
            };
            _content.Controls.Add(sectionTitle);
            y += 26;

            // With no items, a single placeholder card is shown and the method stops.
            if (_data.Items == null || _data.Items.Count == 0)
            {
                Panel empty = BuildEmptyCard();
                empty.Location = new Point(pad, y);
                empty.Width = cardWidth;
                empty.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                _content.Controls.Add(empty);
                return;
            }

            foreach (var item in _data.Items)
            {
                Panel card = BuildItemCard(item, cardWidth);
                card.Location = new Point(pad, y);
                card.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                _content.Controls.Add(card);
                y += card.Height + 10;
            }
        }

        // ------------------------------------------------------------
        // 卡片构建
        // ------------------------------------------------------------
        private Panel BuildOverviewCard()
        {
            // Fixed height fits two rows of label/value pairs placed at y 18 and 54.
            const int h = 92;
            CardPanel card = new CardPanel { Height = h, BackColor = Color.Transparent };

            int loadedCount = 0;
            // Counts items flagged Loaded, for the "loaded / total" value. A null list shows "0 /
            // 0".
            if (_data.Items != null)
                foreach (var it in _data.Items) if (it.Loaded) loadedCount++;

            // 左列：账号 / 授权状态
            AddInfoPair(card, 22, 18, "账号", string.IsNullOrEmpty(_data.Username) ? "—" : _data.Username, UiTheme.BrandFrom);
            AddInfoPair(card, 22, 54, "授权状态", _data.LicenseStateText, StateColor(_data.LicenseStateText));

            // 右列：宿主 / 插件统计
            AddInfoPair(card, 300, 18, "宿主", _data.HostVersion + (_data.IsWps ? "（WPS）" : ""), UiTheme.InkStrong);
            // Right column starts at x 300, on the same rows as the left column.
            AddInfoPair(card, 300, 54, "已加载插件",
                string.Format("{0} / {1}", loadedCount, _data.Items != null ? _data.Items.Count : 0),
                UiTheme.InkStrong);

            return card;
        }

        /// <summary>在卡片内追加一组「标签 + 值」文本。</summary>
        private static void AddInfoPair(Control parent, int x, int y, string label, string value, Color valueColor)
        {
            Label lb = new Label
            {
                Text      = label,
                Font      = new Font("微软雅黑", 8.5f),
                ForeColor = UiTheme.InkWeak,
                AutoSize  = true,
                Location  = new Point(x, y),
                BackColor = Color.Transparent,
            };
            Label vl = new Label
            {
                Text      = value ?? "—",
                Font      = new Font("微软雅黑", 10.5f, FontStyle.Bold),
                ForeColor = valueColor,
                AutoSize  = true,
                Location  = new Point(x + 66, y - 3),
                BackColor = Color.Transparent,
            };
            parent.Controls.Add(lb);
            parent.Controls.Add(vl);
        }

        private Panel BuildItemCard(PermissionQueryItem item, int cardWidth)
        {
            const int h = 68;
            // One level colour drives both the card's accent and the badge text.
            Color lvlColor = UiTheme.LevelColor(item.Level);

            CardPanel card = new CardPanel { Width = Math.Max(200, cardWidth), Height = h, AccentColor = lvlColor, BackColor = Color.Transparent };

            // 插件名 + ID
            Label nameLb = new Label
            {
                Text      = string.IsNullOrEmpty(item.Name) ? item.PluginId : item.Name,
                Font      = new Font("微软雅黑", 10.5f, FontStyle.Bold),
                ForeColor = UiTheme.InkStrong,
                AutoSize  = true,
                Location  = new Point(20, 12),
                BackColor = Color.Transparent,
            };
            Label idLb = new Label
            {
                Text      = item.PluginId,
                Font      = new Font("微软雅黑", 8f),
                ForeColor = UiTheme.InkWeak,
                AutoSize  = true,
                Location  = new Point(21, 36),
                BackColor = Color.Transparent,
            };
            card.Controls.Add(nameLb);
            card.Controls.Add(idLb);

            // 等级徽标
            LevelBadge badge = new LevelBadge
            {
                Text        = LicenseDocument.LevelName(item.Level),
                AccentFore  = lvlColor,
                AccentBack  = UiTheme.LevelBackColor(item.Level),
                Location    = new Point(210, 20),
                Size        = new Size(84, 26),
            };
            card.Controls.Add(badge);

            // 授权期限
            string range = BuildPeriodText(item);
            Label rangeLb = new Label
            {
                Text      = range,
                Font      = new Font("微软雅黑", 8.5f),
                ForeColor = UiTheme.InkNormal,
                AutoSize  = false,
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft,
                Location  = new Point(170, 46),
                Height    = 20,
                Anchor    = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                BackColor = Color.Transparent,
            };
            // Fills the card from x 170 up to a 24 px right margin, with at least 60 px. For
            // example, a 560 px card gives 366.
            rangeLb.Width = Math.Max(60, card.Width - 170 - 24);
            card.Controls.Add(rangeLb);

            // 状态：已本地停用 / 已加载 / 已过期 / 未加载
            string status;
            Color statusColor;
            // Precedence: a local disable wins over loaded, loaded wins over expiry, and only an
            // unloaded item is checked for expiry.
            if (item.Disabled)
            {
                status = "已本地停用";
                statusColor = Color.FromArgb(0xD9, 0x77, 0x06);
            }
            else if (item.Loaded)
            {
                status = "已加载";
                statusColor = Color.FromArgb(0x15, 0x80, 0x3D);
            }
            else
            {
                string today = DateTime.Today.ToString("yyyy-MM-dd");
                // Expired only when an end date exists, the level is not lifetime, and the end
                // date sorts before today as text.
                bool expired = !string.IsNullOrEmpty(item.EndDate) &&
                               !string.Equals(item.Level, "lifetime", StringComparison.OrdinalIgnoreCase) &&
                               item.EndDate.CompareTo(today) < 0;
                if (expired)
                {
                    status = "已过期";
                    statusColor = Color.FromArgb(0xDC, 0x26, 0x26);
                }
                else
                {
                    status = "未加载";
                    statusColor = UiTheme.InkWeak;
                }
            }
            // Placed 110 px from the card's right edge and anchored right, so it follows the edge
            // when the card widens.
            StatusDot dot = new StatusDot
            {
                DotColor = statusColor,
                Text     = status,
                Location = new Point(card.Width - 110, 24),
                Size     = new Size(96, 22),
                Anchor   = AnchorStyles.Top | AnchorStyles.Right,
            };
            card.Controls.Add(dot);

            return card;
        }

        private static string BuildPeriodText(PermissionQueryItem item)
        {
            // A lifetime level with no end date gets a fixed "long-term" suffix instead of a date
            // range. Otherwise a missing start shows "—" and a missing end shows the permanent
            // wording.
            string durationText = LicenseDocument.LevelDurationText(item.Level);
            if (string.Equals(item.Level, "lifetime", StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(item.EndDate))
                return durationText + " · 长期有效";
            string s = string.IsNullOrEmpty(item.StartDate) ? "—" : item.StartDate;
            string e = string.IsNullOrEmpty(item.EndDate) ? "永久" : item.EndDate;
            return durationText + " · " + s + " ~ " + e;
        }

        private static Panel BuildEmptyCard()
        {
            CardPanel card = new CardPanel { Height = 96, AccentColor = Color.FromArgb(0xCB, 0xD5, 0xE1) };
            Label titleLb = new Label
            {
                Text      = "暂无已购插件",
                Font      = new Font("微软雅黑", 10.5f, FontStyle.Bold),
                ForeColor = UiTheme.InkStrong,
                AutoSize  = true,
                Location  = new Point(24, 24),
                BackColor = Color.Transparent,
            };
            Label hintLb = new Label
            {
                Text      = "登录后即可同步已购插件授权；免费/试用插件无需授权。",
                Font      = new Font("微软雅黑", 9f),
                ForeColor = UiTheme.InkWeak,
                AutoSize  = true,
                Location  = new Point(24, 52),
                BackColor = Color.Transparent,
            };
            card.Controls.Add(titleLb);
            card.Controls.Add(hintLb);
            return card;
        }

        /// <summary>
        /// Releases the components container before the base Form cleans up its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        // ------------------------------------------------------------
        // 窗体骨架
        // ------------------------------------------------------------
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this._header = new GradientHeader();
            this._content = new Panel();
            this._footer = new Panel();
            this._hint = new Label();
            this._btnClose = new AccentButton();

            this.SuspendLayout();

            // _header
            this._header.BackColor = Color.FromArgb(0x2D, 0x6A, 0xFA);
            this._header.Dock = DockStyle.Top;
            this._header.Location = new Point(0, 0);
            this._header.Name = "_header";
            this._header.Size = new Size(600, 96);
            this._header.TabIndex = 0;
            this._header.Title = "权限查询";
            this._header.Subtitle = "深爱办公插件 · 授权总览";
            this._header.Paint += new PaintEventHandler(this.Header_Paint);

            // _content
            this._content.AutoScroll = true;
            this._content.BackColor = Color.FromArgb(0xF9, 0xFA, 0xFB);
            this._content.Dock = DockStyle.Fill;
            this._content.Location = new Point(0, 96);
            this._content.Name = "_content";
            this._content.Padding = new Padding(20, 16, 20, 16);
            this._content.Size = new Size(600, 484);
            this._content.TabIndex = 1;

            // _footer
            this._footer.BackColor = Color.White;
            this._footer.Controls.Add(this._hint);
            this._footer.Controls.Add(this._btnClose);
            this._footer.Dock = DockStyle.Bottom;
            this._footer.Location = new Point(0, 518);
            this._footer.Name = "_footer";
            this._footer.Size = new Size(600, 62);
            this._footer.TabIndex = 2;

            this._hint.AutoSize = false;
            this._hint.BackColor = Color.Transparent;
            this._hint.Font = new Font("微软雅黑", 9f);
            this._hint.ForeColor = Color.FromArgb(0x9C, 0xA3, 0xAF);
            this._hint.Location = new Point(22, 22);
            this._hint.Name = "_hint";
            this._hint.Size = new Size(360, 22);
            this._hint.Text = "授权正确。";

            this._btnClose.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this._btnClose.Location = new Point(484, 14);
            this._btnClose.Name = "_btnClose";
            this._btnClose.Size = new Size(96, 34);
            this._btnClose.Text = "关 闭";

            // Form
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.FromArgb(0xF9, 0xFA, 0xFB);
            this.ClientSize = new Size(600, 580);
            this.Font = new Font("微软雅黑", 9f);
            this.FormBorderStyle = FormBorderStyle.None;
            this.KeyPreview = true;
            this.MinimumSize = new Size(520, 420);
            this.Name = "PermissionQueryForm";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "权限查询";
            this.Controls.Add(this._content);
            this.Controls.Add(this._footer);
            this.Controls.Add(this._header);
            this.ResumeLayout(false);
        }

        private Label _hint;
        private AccentButton _btnClose;

        /// <summary>
        /// Trims the text first; null, or any text not listed, falls back to the strong ink colour.
        /// </summary>
        private static Color StateColor(string stateText)
        {
            switch ((stateText ?? "").Trim())
            {
                case "有效":     return Color.FromArgb(0x15, 0x80, 0x3D);
                case "宽限期":   return Color.FromArgb(0xD9, 0x77, 0x06);
                case "已降级":   return Color.FromArgb(0xDC, 0x26, 0x26);
                case "已吊销":   return Color.FromArgb(0xBE, 0x12, 0x3C);
                default:         return UiTheme.InkStrong;
            }
        }

        /// <summary>
        /// Radius is in pixels; the constructor always passes 14.
        /// </summary>
        private void ApplyRoundedRegion(int radius)
        {
            UiTheme.ApplyRoundedRegion(this, radius);
        }

        // ------------------------------------------------------------
        // 顶栏：渐变 + 标题 + 拖动 + 关闭
        // ------------------------------------------------------------
        private void Header_Paint(object sender, PaintEventArgs e)
        {
            // Gradient, title, subtitle and ✕ are painted by GradientHeader; only the capsule is
            // added here.
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // 登录态胶囊
            string loginText = _data.LoggedIn ? "已登录 · " + _data.Username : "未登录";
            using (Font f = new Font("微软雅黑", 8.5f))
            {
                SizeF sz = g.MeasureString(loginText, f);
                // The capsule is 26 px wider than the text and ends 50 px before the header's
                // right edge, leaving room for the close mark. For example, a 600 px header and 80
                // px of text give x 444, width 106 and a right edge at 550.
                RectangleF capR = new RectangleF(_header.Width - sz.Width - 76, 22, sz.Width + 26, 26);
                using (GraphicsPath gp = UiTheme.RoundedPath(Rectangle.Round(capR), 13))
                using (var fill = new SolidBrush(Color.FromArgb(46, 255, 255, 255)))
                using (var border = new Pen(Color.FromArgb(90, 255, 255, 255)))
                {
                    g.FillPath(fill, gp);
                    g.DrawPath(border, gp);
                }
                using (var tBrush = new SolidBrush(Color.White))
                    g.DrawString(loginText, f, tBrush, capR.X + 13, capR.Y + 5);
            }
        }

        private GradientHeader _header;
        private Panel _content;
        private Panel _footer;
        /// <summary>
        /// Starts as the theme line colour and is replaced by ApplyHeaderTheme when custom colours
        /// apply.
        /// </summary>
        private Color _footerLineColor = UiTheme.LineColor;
        private System.ComponentModel.IContainer components;

        // ============================================================
        // 内部控件：等级徽标（胶囊）
        // ============================================================
        internal class LevelBadge : Control
        {
            public Color AccentFore = Color.Gray;
            public Color AccentBack = Color.WhiteSmoke;

            public LevelBadge()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor |
                         ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Color.Transparent;
            }

            /// <summary>
            /// Changes no colour, so it only triggers a repaint with the current colours.
            /// </summary>
            public void ApplyTheme(NorveDex.Platform.Contracts.ThemeSettings s)
            {
                if (s == null) return;
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Width-1 and Height-1 keep the edge inside the control. A radius of 13 on the 26
                // px tall badge makes fully round ends.
                using (GraphicsPath path = UiTheme.RoundedPath(new Rectangle(0, 0, Width - 1, Height - 1), 13))
                using (SolidBrush fill = new SolidBrush(AccentBack))
                    g.FillPath(fill, path);
                using (Font f = new Font("微软雅黑", 8.5f, FontStyle.Bold))
                using (SolidBrush tb = new SolidBrush(AccentFore))
                {
                    StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    g.DrawString(Text, f, tb, new RectangleF(0, 0, Width, Height), sf);
                }
            }
        }

        // ============================================================
        // 内部控件：状态点 + 文字
        // ============================================================
        internal class StatusDot : Control
        {
            public Color DotColor = Color.Gray;

            internal Color TextColor = UiTheme.InkNormal;

            public StatusDot()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor |
                         ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Color.Transparent;
            }

            /// <summary>
            /// Ignores null settings; otherwise takes the text colour from TextNormal as an ARGB
            /// integer and repaints.
            /// </summary>
            public void ApplyTheme(NorveDex.Platform.Contracts.ThemeSettings s)
            {
                if (s == null) return;
                TextColor = Color.FromArgb(s.TextNormal);
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (SolidBrush b = new SolidBrush(DotColor))
                    g.FillEllipse(b, 0, (Height - 8) / 2f, 8, 8);
                using (Font f = new Font("微软雅黑", 8.5f))
                using (SolidBrush tb = new SolidBrush(TextColor))
                {
                    StringFormat sf = new StringFormat { LineAlignment = StringAlignment.Center };
                    // Text starts 14 px in, which is the 8 px dot plus a 6 px gap.
                    g.DrawString(Text, f, tb, new RectangleF(14, 0, Width - 14, Height), sf);
                }
            }
        }
    }
}
