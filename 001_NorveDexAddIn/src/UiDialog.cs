/*
 * Builds and shows a modal, borderless dialog with a colored gradient header, a scrollable body
 * and a button footer, in Info, Success, Warning, Error or Question styles. The static helpers all
 * go through Show, which builds the form with the private constructor, runs it modally and
 * disposes it. The constructor first estimates the body height from the message, key/value rows
 * and footer hint to size the window, then lays those items out as tagged labels and cards.
 * ApplyTheme later recolors the header, buttons and body children, using each control's type and
 * Tag to pick its color. Confirm reports whether the dialog ended through OK or Enter.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using NorveDex.Platform.Contracts;
using NorveDex.Platform.Theme;
using NorveDex.Ui.Framework.Ui.Theme;

namespace NorveDex.AddIn
{
    /// <summary>对话框类型。</summary>
    internal enum UiDialogKind { Info, Success, Warning, Error, Question }

    /// <summary>统一风格的弹窗外壳（信息/成功/警告/失败），不依赖 Excel 宿主。</summary>
    internal class UiDialog : Form
    {
        /// <summary>
        /// These fonts are shared by every dialog instance, and the same ones are used both to
        /// measure text and to render it, so the height estimate matches what is drawn.
        /// </summary>
        private static readonly Font BodyFont  = new Font("微软雅黑", 9.5f);
        private static readonly Font KeyFont   = new Font("微软雅黑", 9f);
        private static readonly Font ValueFont = new Font("微软雅黑", 9.5f, FontStyle.Bold);
        private static readonly Font FooterFont= new Font("微软雅黑", 8.5f);
        /// <summary>
        /// Layout constants in pixels; the form is fixed at 560 wide, and a body taller than 340
        /// scrolls inside _body instead of growing the window.
        /// </summary>
        private const int DialogWidth = 560;
        private const int HeaderHeight = 88;
        private const int FooterHeight = 68;
        private const int BodyPadX = 24;
        private const int BodyPadY = 16;
        private const int MaxBodyHeight = 340;
        private const int RowHeight = 38;

        private GradientHeader _header;
        private Panel _footer;
        private Panel _body;
        private AccentButton _btnOk;
        private AccentButton _btnCancel;
        /// <summary>
        /// Set only by the OK button or the Enter key; Escape, Cancel or any other close leaves it
        /// false, which Confirm then reports.
        /// </summary>
        private bool _confirmed;
        /// <summary>
        /// Kept so ApplyTheme can choose the same kind-specific gradient the constructor chose.
        /// </summary>
        private UiDialogKind _kind;
        /// <summary>
        /// Read on every footer repaint, so ApplyTheme changes the divider color by updating this
        /// field and invalidating the footer.
        /// </summary>
        private Color _footerLineColor = UiTheme.LineColor;

        /// <summary>设计器构造器。</summary>
        public UiDialog()
        {
            InitializeComponent();
            // In the designer, only the designer layout is built and the global theme is not
            // applied.
            if (DesignHostGuard.IsDesignTime) return;
            GlobalTheme.ApplyTo(this, false);
        }

        private UiDialog(UiDialogKind kind, string title, string subtitle, string message,
            IList<KeyValuePair<string, string>> rows, string footerText,
            bool showCancel, string okText, string cancelText, string badgeText)
        {
            InitializeComponent();
            GlobalTheme.ApplyTo(this, false);
            // A null title falls back to the fixed default caption, which is also used for the
            // header title.
            Text = title ?? "深爱";
            _kind = kind;

            Color c1, c2;
            // Info and Question share the brand gradient; the chosen pair colors both the header
            // and the OK button.
            switch (kind)
            {
                case UiDialogKind.Success: c1 = UiTheme.SuccessFrom; c2 = UiTheme.SuccessTo; break;
                case UiDialogKind.Warning: c1 = UiTheme.WarningFrom; c2 = UiTheme.WarningTo; break;
                case UiDialogKind.Error:   c1 = UiTheme.ErrorFrom;   c2 = UiTheme.ErrorTo;   break;
                case UiDialogKind.Question: c1 = UiTheme.BrandFrom;  c2 = UiTheme.BrandTo;   break;
                default:                   c1 = UiTheme.BrandFrom;  c2 = UiTheme.BrandTo;    break;
            }

            // 560 - 2*24 - 8 = 504 px, the wrap width used only for the height estimate.
            const int innerW = DialogWidth - BodyPadX * 2 - 8; // 内部可用宽度

            // 主体高度估算
            int msgH = 0, bodyH = 0;
            if (!string.IsNullOrEmpty(message))
            {
                Size tsm = TextRenderer.MeasureText(message, BodyFont, new Size(innerW, 2000),
                    TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                msgH = tsm.Height;
                bodyH += msgH;
            }
            int rowCount = rows != null ? rows.Count : 0;
            if (rowCount > 0)
            {
                if (bodyH > 0) bodyH += 14; // gap
                // For example, three rows take 3*38 + 2*8 = 130 px; a 40 px message before them
                // adds 40 + 14, giving 184.
                bodyH += rowCount * RowHeight + (rowCount - 1) * 8;
            }
            if (!string.IsNullOrEmpty(footerText))
            {
                if (bodyH > 0) bodyH += 14;
                bodyH += 22;
            }
            // The estimate never drops below 24 px, even with no message, rows or hint.
            bodyH = Math.Max(bodyH, BodyPadX);
            int bodyViewH = Math.Min(bodyH, MaxBodyHeight);
            // Continuing the example with a footer hint (184 + 14 + 22 = 220): 88 + 220 + 2*16 +
            // 68 = 408 px of client height.
            int totalH = HeaderHeight + bodyViewH + BodyPadY * 2 + FooterHeight;

            ClientSize = new Size(DialogWidth, totalH);

            // 头部
            _header.FromColor = c1;
            _header.ToColor = c2;
            _header.Title = title ?? "深爱";
            _header.Subtitle = subtitle;

            // 底栏
            _footer.Paint += (s, e) =>
            {
                using (var pen = new Pen(_footerLineColor, 1f))
                    e.Graphics.DrawLine(pen, 0, 0, _footer.Width, 0);
            };

            _btnOk.Text = string.IsNullOrEmpty(okText) ? "确 定" : okText;
            // 主按钮底色沿用对话框类型渐变（信息/成功/警告/失败）；确认框沿用品牌渐变
            _btnOk.FromColor = c1;
            _btnOk.ToColor = c2;
            _btnOk.Click += (s, e) => { _confirmed = true; DialogResult = DialogResult.OK; Close(); };

            _btnCancel.Text = string.IsNullOrEmpty(cancelText) ? "取 消" : cancelText;
            // Only Confirm passes showCancel = true, so only confirmation dialogs show the Cancel
            // button.
            _btnCancel.Visible = showCancel;
            _btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            // 主体内容
            const int pad = BodyPadX;
            // 560 - 48 = 512 px, the width given to cards and labels in the body.
            const int innerWidth = DialogWidth - pad * 2;
            int ty = BodyPadY;

            if (rowCount > 0)
            {
                // Rows are laid out first, then the message, then the hint; the estimate adds the
                // same parts in a different order, but with equivalent sizes.
                foreach (var row in rows)
                {
                    var card = new CardPanel
                    {
                        Size = new Size(innerWidth, RowHeight),
                        Location = new Point(pad, ty),
                        AccentColor = UiTheme.BrandTo
                    };
                    string keyText = row.Key ?? "";
                    // The Tag values "key", "value", "body" and "hint" are what ApplyTheme uses to
                    // pick text colors.
                    var keyLabel = new Label
                    {
                        Text = keyText,
                        Font = KeyFont,
                        ForeColor = UiTheme.InkWeak,
                        AutoSize = true,
                        Location = new Point(20, 11),
                        BackColor = Color.Transparent,
                        Tag = "key"
                    };
                    int keyTextWidth = TextRenderer.MeasureText(keyText, KeyFont).Width;
                    // The value column starts at least 160 px in, and further in for a longer key,
                    // but never past 452. For a 50 px key: max(160, 90) = 160, min(452, 160) =
                    // 160.
                    int valueX = Math.Min(innerWidth - 60, Math.Max(160, 20 + keyTextWidth + 20));  // 自适应 Key，留卡片余量
                    // With valueX = 160 this gives 512 - 160 - 8 = 344 px, right-aligned and cut
                    // off with an ellipsis if it is too long; it is never narrower than 60 px.
                    int valueWidth = Math.Max(60, innerWidth - valueX - 8);
                    var valueLabel = new Label
                    {
                        Text = row.Value ?? "",
                        Font = ValueFont,
                        ForeColor = UiTheme.InkStrong,
                        AutoSize = false,
                        Width = valueWidth,
                        Height = 22,
                        Location = new Point(valueX, 8),
                        TextAlign = ContentAlignment.MiddleRight,
                        AutoEllipsis = true,
                        BackColor = Color.Transparent,
                        Tag = "value"
                    };
                    card.Controls.Add(valueLabel);
                    card.Controls.Add(keyLabel);
                    _body.Controls.Add(card);
                    // Each card advances the next position by 46 px, its height plus an 8 px gap.
                    ty += RowHeight + 8;
                }
                ty += 6;
            }

            if (!string.IsNullOrEmpty(message))
            {
                Size tsm = TextRenderer.MeasureText(message, BodyFont,
                    new Size(innerWidth, 2000), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                // The label is 4 px taller than the measured text, and the hint below it starts 12
                // px further down.
                var lbl = new Label
                {
                    Text = message,
                    Font = BodyFont,
                    ForeColor = UiTheme.InkNormal,
                    AutoSize = false,
                    Width = innerWidth,
                    Height = tsm.Height + 4,
                    Location = new Point(pad, ty),
                    BackColor = Color.Transparent,
                    Tag = "body"
                };
                _body.Controls.Add(lbl);
                ty += lbl.Height + 12;
            }

            if (!string.IsNullOrEmpty(footerText))
            {
                var lbl = new Label
                {
                    Text = footerText,
                    Font = FooterFont,
                    ForeColor = UiTheme.InkWeak,
                    AutoSize = false,
                    Width = innerWidth,
                    Height = 22,
                    Location = new Point(pad, ty),
                    BackColor = Color.Transparent,
                    Tag = "hint"
                };
                _body.Controls.Add(lbl);
            }

            // These keys reach the form even when a button has focus, because KeyPreview is set in
            // InitializeComponent. Enter confirms just as OK does.
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
                else if (e.KeyCode == Keys.Return) { _confirmed = true; DialogResult = DialogResult.OK; Close(); }
            };
            // The rounded clip region depends on the form's size, so it is rebuilt when the form
            // is first shown and after every resize.
            Shown += (s, e) => UiTheme.ApplyRoundedRegion(this, 14);
            Resize += (s, e) => UiTheme.ApplyRoundedRegion(this, 14);

            // 与全局主题不同时（例如刚切换主题的运行时调用），按最新主题刷新一次
            var ts = ThemeSettingsManager.Current;
            // The constructor has used the static UiTheme colors; a non-default current theme
            // overrides them here before the dialog appears.
            if (ts != null && !ts.IsDefault()) ApplyTheme(ts);
        }

        // ---------- 快捷调用 ----------

        public static void Info(IWin32Window owner, string title, string message,
            string subtitle = null, IList<KeyValuePair<string, string>> rows = null,
            string footer = null, string badge = null)
            => Show(owner, UiDialogKind.Info, title, message, subtitle, rows, footer, false, null, null, badge);

        public static void Success(IWin32Window owner, string title, string message,
            string subtitle = null, IList<KeyValuePair<string, string>> rows = null,
            string footer = null, string badge = null)
            => Show(owner, UiDialogKind.Success, title, message, subtitle, rows, footer, false, null, null, badge);

        public static void Warning(IWin32Window owner, string title, string message,
            string subtitle = null, IList<KeyValuePair<string, string>> rows = null,
            string footer = null, string badge = null)
            => Show(owner, UiDialogKind.Warning, title, message, subtitle, rows, footer, false, null, null, badge);

        public static void Error(IWin32Window owner, string title, string message,
            string subtitle = null, IList<KeyValuePair<string, string>> rows = null,
            string footer = null, string badge = null)
            => Show(owner, UiDialogKind.Error, title, message, subtitle, rows, footer, false, null, null, badge);

        /// <summary>
        /// Returns true only when the user pressed OK or Enter.
        /// </summary>
        public static bool Confirm(IWin32Window owner, string title, string message,
            string subtitle = null, IList<KeyValuePair<string, string>> rows = null,
            string okText = "确 定", string cancelText = "取 消",
            string footer = null)
        {
            var dlg = Show(owner, UiDialogKind.Question, title, message, subtitle, rows,
                footer, true, okText, cancelText, null);
            return dlg != null && dlg._confirmed;
        }

        /// <summary>
        /// Passing the owner lets CenterParent position the dialog over that window. The dialog is
        /// returned only so Confirm can read _confirmed.
        /// </summary>
        private static UiDialog Show(IWin32Window owner, UiDialogKind kind, string title,
            string message, string subtitle, IList<KeyValuePair<string, string>> rows,
            string footer, bool showCancel, string okText, string cancelText, string badge)
        {
            var dlg = new UiDialog(kind, title, subtitle, message, rows, footer,
                showCancel, okText, cancelText, badge);
            if (owner != null)
                dlg.ShowDialog(owner);
            else
                dlg.ShowDialog();
            // Released once closed; Confirm only reads _confirmed from the returned dialog.
            dlg.Dispose();
            return dlg;
        }

        /// <summary>按给定主题刷新本对话框的全部颜色（透明合并刷新用）。</summary>
        public void ApplyTheme(ThemeSettings s)
        {
            // A null theme leaves every color unchanged.
            if (s == null) return;
            BackColor = Color.FromArgb(s.WindowBack);
            _body.BackColor = Color.FromArgb(s.WindowBack);
            _footer.BackColor = Color.FromArgb(s.ControlBack);
            _footerLineColor = Color.FromArgb(s.BorderLine);
            // Invalidate makes the footer repaint so its divider picks up the new
            // _footerLineColor.
            _footer.Invalidate();

            Color c1, c2;
            switch (_kind)
            {
                case UiDialogKind.Success: c1 = Color.FromArgb(s.SuccessFrom); c2 = Color.FromArgb(s.SuccessTo); break;
                case UiDialogKind.Warning: c1 = Color.FromArgb(s.WarningFrom); c2 = Color.FromArgb(s.WarningTo); break;
                case UiDialogKind.Error:   c1 = Color.FromArgb(s.ErrorFrom);   c2 = Color.FromArgb(s.ErrorTo);   break;
                case UiDialogKind.Question: c1 = Color.FromArgb(s.BrandPrimary); c2 = Color.FromArgb(s.BrandSecondary); break;
                default:                   c1 = Color.FromArgb(s.BrandPrimary); c2 = Color.FromArgb(s.BrandSecondary); break;
            }
            // The kind gradient is set after the header's own ApplyTheme, so these values stay in
            // place whatever that call sets.
            _header.ApplyTheme(s);
            _header.FromColor = c1;
            _header.ToColor = c2;
            _header.Invalidate();

            // The OK button follows the same pattern as the header; the Cancel button only takes
            // the theme's own colors.
            _btnOk.ApplyTheme(s);
            _btnOk.FromColor = c1;
            _btnOk.ToColor = c2;
            _btnOk.Invalidate();
            _btnCancel.ApplyTheme(s);
            _btnCancel.Invalidate();

            // 主体内容颜色（标签与表格卡片），按 Tag 区分键/正文/值/提示四类文字
            foreach (Control c in _body.Controls)
            {
                // Cards get the theme's secondary brand color as their accent, matching the
                // BrandTo accent they were created with.
                if (c is CardPanel cp) { cp.ApplyTheme(s); cp.AccentColor = Color.FromArgb(s.BrandSecondary); continue; }
                if (c is Label lb)
                {
                    string tag = lb.Tag as string ?? "";
                    // A label with no Tag, or with "body", falls through to the normal text color.
                    if (tag == "key" || tag == "hint") lb.ForeColor = Color.FromArgb(s.TextWeak);
                    else if (tag == "value")           lb.ForeColor = Color.FromArgb(s.TextPrimary);
                    else                               lb.ForeColor = Color.FromArgb(s.TextNormal);
                }
            }
        }

        /// <summary>释放设计器管理的资源。</summary>
        protected override void Dispose(bool disposing)
        {
            // components stays null unless a designer container is created, in which case it is
            // released together with the form.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components = null;

        #region Windows Form Designer generated code

        /// <summary>
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            _header = new GradientHeader();
            _footer = new System.Windows.Forms.Panel();
            _body = new System.Windows.Forms.Panel();
            _btnOk = new AccentButton();
            _btnCancel = new AccentButton();
            this.SuspendLayout();
            // 
            // _header
            // 
            _header.Dock = System.Windows.Forms.DockStyle.Top;
            _header.Height = HeaderHeight;
            _header.Name = "_header";
            // 
            // _footer
            // 
            _footer.BackColor = Color.White;
            _footer.Controls.Add(_btnOk);
            _footer.Controls.Add(_btnCancel);
            _footer.Dock = System.Windows.Forms.DockStyle.Bottom;
            _footer.Height = FooterHeight;
            _footer.Name = "_footer";
            // 
            // _btnOk
            // 
            _btnOk.Location = new System.Drawing.Point(432, 17);
            _btnOk.Name = "_btnOk";
            _btnOk.Size = new System.Drawing.Size(104, 34);
            _btnOk.Text = "确 定";
            // 
            // _btnCancel
            // 
            _btnCancel.Ghost = true;
            _btnCancel.Location = new System.Drawing.Point(326, 17);
            _btnCancel.Name = "_btnCancel";
            _btnCancel.Size = new System.Drawing.Size(96, 34);
            _btnCancel.Text = "取 消";
            // 
            // _body
            // 
            _body.AutoScroll = true;
            _body.BackColor = Color.FromArgb(0xF9, 0xFA, 0xFB);
            _body.Dock = System.Windows.Forms.DockStyle.Fill;
            _body.Name = "_body";
            _body.Padding = new System.Windows.Forms.Padding(BodyPadX, BodyPadY, BodyPadX, BodyPadY);
            // 
            // UiDialog
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            BackColor = Color.FromArgb(0xF9, 0xFA, 0xFB);
            ClientSize = new System.Drawing.Size(DialogWidth, 320);
            Controls.Add(_body);
            Controls.Add(_footer);
            Controls.Add(_header);
            DoubleBuffered = true;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            Font = new Font("微软雅黑", 9F);
            KeyPreview = true;
            this.Name = "UiDialog";
            ShowInTaskbar = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "深爱";
            ResumeLayout(false);
        }

        #endregion
    }
}
