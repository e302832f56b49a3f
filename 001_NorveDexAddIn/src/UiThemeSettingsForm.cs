/*
 * Runs a borderless settings dialog where the user picks a color preset or a custom palette and a
 * font-size level, previews the result, and saves it through ThemeSettingsManager. The constructor
 * builds the custom color rows, fills both combo boxes and selects the entries that match
 * ThemeSettingsManager.Current. Only after that does it attach the event handlers and build
 * `_workSettings`, the working copy that every later edit changes. Choosing a preset rebuilds the
 * working copy from CreatePreset or from the stored custom slot. Clicking a color row changes the
 * copy and sets `_customDirty`. On save, that flag decides whether the copy goes to the custom
 * slot through SaveCustom or whether a settings object rebuilt from the combo boxes goes through
 * Save.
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
    /// <summary>
    /// 外观设置：配色方案（亮/深/彩/蓝绿护眼/粉色/棕色/自定义）+ 字号档位永久持久化。
    /// 选择“自定义”时可分组精细调节颜色并保存，打开/升级后保持。
    /// </summary>
    internal class UiThemeSettingsForm : Form
    {
        /// <summary>
        /// Scrollable panel created in BuildCustomGroups; it holds one GroupBox per color group
        /// plus the trailing note label.
        /// </summary>
        private Panel _groupHost;
        /// <summary>
        /// Theme combo item: ToString returns Label so the ComboBox shows it, and Key is the theme
        /// name that BuildCurrentSettings and ThemeOptionIndexOfKey compare against.
        /// </summary>
        private sealed class ThemeOption
        {
            public string Label;
            public string Key;
            public override string ToString() => Label;
        }

        /// <summary>
        /// Font combo item whose Level is copied into ThemeSettings.FontSizeLevel.
        /// </summary>
        private sealed class FontOption
        {
            public string Label;
            public string Level;
            public override string ToString() => Label;
        }

        /// <summary>
        /// One editable color row: Field is the string key understood by
        /// GetFieldValue/SetFieldValue, Button shows the hex value, and Argb caches the value last
        /// shown.
        /// </summary>
        private sealed class ColorItem
        {
            public string Group;
            public string Label;
            public string Field;
            public AccentButton Button;
            public int Argb;        // 当前编辑值
        }

        /// <summary>
        /// Registration order sets the row order, and a new GroupBox starts whenever Group differs
        /// from the previous item, so rows of one group must be added consecutively.
        /// </summary>
        private readonly List<ColorItem> _colorItems = new List<ColorItem>();

        private ThemeSettings _workSettings;      // 编辑中的设置（预览绑定它，不污染 Current）
        /// <summary>
        /// Set only by OnGroupColorClick; cleared by choosing a preset, saving, or resetting.
        /// </summary>
        private bool _customDirty;                // 是否有过精细调节（决定保存到哪个槽位）

        private GradientHeader _header;
        private Label _lblTheme;
        private ComboBox _cboTheme;
        private Label _lblFontSize;
        private ComboBox _cboFontSize;
        private Label _lblPreviewTitle;
        private Panel _previewPanel;
        private Button _previewButton;
        private TextBox _previewTextBox;
        private Label _previewLabel;
        private AccentButton _btnSave;
        private AccentButton _btnReset;
        private Label _lblHint;

        /// <summary>
        /// Order matters: options must exist before SeedFromCurrent sets SelectedIndex, and
        /// handlers are attached afterwards so the initial selection does not fire them.
        /// </summary>
        public UiThemeSettingsForm()
        {
            InitializeComponent();

            if (DesignHostGuard.IsDesignTime)
                return;

            BuildCustomGroups();
            InitializeOptions();
            SeedFromCurrent();

            _cboTheme.SelectedIndexChanged += OnThemeSelectionChanged;
            _cboFontSize.SelectedIndexChanged += OnFontSelectionChanged;
            _btnSave.Click += OnSaveClick;
            _btnReset.Click += OnResetClick;
            _header.CloseClicked += (s, e) => Close();
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };

            UiTheme.ApplyRoundedRegion(this, 14);
            // Built after seeding so it reflects the selected combo items; SyncColorButtons then
            // replaces the default hex texts written while the rows were built.
            _workSettings = BuildCurrentSettings();
            SyncColorButtons();
            GlobalTheme.ApplyTo(this, force: false);
        }

        /// <summary>
        /// Item order must match the fixed indices returned by FindThemeIndex (0–7) and
        /// FindFontIndex (0–2).
        /// </summary>
        private void InitializeOptions()
        {
            _cboTheme.Items.Add(new ThemeOption { Label = "亮色", Key = "light" });
            _cboTheme.Items.Add(new ThemeOption { Label = "深色", Key = "dark" });
            _cboTheme.Items.Add(new ThemeOption { Label = "彩色", Key = "colorful" });
            _cboTheme.Items.Add(new ThemeOption { Label = "蓝色科技", Key = "blue-tech" });
            _cboTheme.Items.Add(new ThemeOption { Label = "绿色护眼", Key = "green-eye" });
            _cboTheme.Items.Add(new ThemeOption { Label = "粉色温柔", Key = "pink-soft" });
            _cboTheme.Items.Add(new ThemeOption { Label = "棕色沉稳", Key = "brown-steady" });
            _cboTheme.Items.Add(new ThemeOption { Label = "自定义…", Key = "custom" });

            _cboFontSize.Items.Add(new FontOption { Label = "标准 9pt", Level = "standard" });
            _cboFontSize.Items.Add(new FontOption { Label = "大 10.5pt", Level = "large" });
            _cboFontSize.Items.Add(new FontOption { Label = "特大 12pt", Level = "xlarge" });
        }

        /// <summary>
        /// Maps the saved theme name to a combo index; an unrecognised name, for example a custom
        /// prototype name, gives -1 and falls back to the "custom" entry.
        /// </summary>
        private void SeedFromCurrent()
        {
            var current = ThemeSettingsManager.Current;
            var themeIdx = FindThemeIndex(current.Name);
            if (themeIdx < 0)
            {
                // 自定义主题（或自定义原型）：下拉选中 “自定义”（若无则保持第一项）
                themeIdx = ThemeOptionIndexOfKey("custom");
                if (themeIdx < 0) themeIdx = 0;
            }
            if (_cboTheme.Items.Count > 0)
                _cboTheme.SelectedIndex = themeIdx;

            // FindFontIndex returns 0 for unknown levels, so an unrecognised level selects the
            // standard size.
            var fontIdx = FindFontIndex(current.FontSizeLevel);
            if (_cboFontSize.Items.Count > 0)
                _cboFontSize.SelectedIndex = fontIdx >= 0 ? fontIdx : 0;

            SeedPreviewLabel(current);
        }

        private void SeedPreviewLabel(ThemeSettings current)
        {
            // A null or empty name is shown as "default", which LabelForTheme labels as light.
            var name = string.IsNullOrEmpty(current.Name) ? "default" : current.Name;
            _lblPreviewTitle.Text = "当前外观：" + name + "（" + LabelForTheme(name) + "）";
        }

        /// <summary>
        /// Any name not listed, including "light" and "default", gets the light label.
        /// </summary>
        private static string LabelForTheme(string name)
        {
            if (name == "dark") return "深色";
            if (name == "colorful") return "彩色";
            if (name == "blue-tech") return "蓝色科技";
            if (name == "green-eye") return "绿色护眼";
            if (name == "pink-soft") return "粉色温柔";
            if (name == "brown-steady") return "棕色沉稳";
            if (name == "custom") return "自定义";
            return "亮色";
        }

        /// <summary>
        /// Hard-coded indices mirror the insertion order in InitializeOptions; -1 signals an
        /// unrecognised name to SeedFromCurrent.
        /// </summary>
        private static int FindThemeIndex(string name)
        {
            if (name == "light" || name == "default")
                return 0;
            if (name == "dark") return 1;
            if (name == "colorful") return 2;
            if (name == "blue-tech") return 3;
            if (name == "green-eye") return 4;
            if (name == "pink-soft") return 5;
            if (name == "brown-steady") return 6;
            if (name == "custom") return 7;
            return -1;
        }

        /// <summary>
        /// Searches by Key instead of assuming a position, returning -1 if no item has that key.
        /// </summary>
        private int ThemeOptionIndexOfKey(string key)
        {
            for (int i = 0; i < _cboTheme.Items.Count; i++)
                if (_cboTheme.Items[i] is ThemeOption t && t.Key == key) return i;
            return -1;
        }

        /// <summary>
        /// Fixed pixel layout with AutoScaleMode.None; KeyPreview lets the form-level KeyDown
        /// handler see Escape before child controls. The 790 px client height leaves room for the
        /// group host placed at y 456.
        /// </summary>
        private void InitializeComponent()
        {
            _header = new GradientHeader();
            _lblTheme = new Label();
            _cboTheme = new ComboBox();
            _lblFontSize = new Label();
            _cboFontSize = new ComboBox();
            _lblPreviewTitle = new Label();
            _previewPanel = new Panel();
            _previewButton = new Button();
            _previewTextBox = new TextBox();
            _previewLabel = new Label();
            _btnSave = new AccentButton();
            _btnReset = new AccentButton();
            _lblHint = new Label();
            _previewPanel.SuspendLayout();
            SuspendLayout();

            _header.Dock = DockStyle.Top;
            _header.Height = 84;
            _header.Subtitle = "主题与字号 · 即时预览";
            _header.Title = "外观设置";

            _lblTheme.AutoSize = false;
            _lblTheme.Font = new Font("微软雅黑", 9f);
            _lblTheme.Location = new Point(24, 108);
            _lblTheme.Name = "_lblTheme";
            _lblTheme.Size = new Size(64, 22);
            _lblTheme.Text = "配色方案";

            _cboTheme.DropDownStyle = ComboBoxStyle.DropDownList;
            _cboTheme.Font = new Font("微软雅黑", 9f);
            _cboTheme.Location = new Point(24, 128);
            _cboTheme.Name = "_cboTheme";
            _cboTheme.Size = new Size(200, 28);
            _cboTheme.TabIndex = 0;

            _lblFontSize.AutoSize = false;
            _lblFontSize.Font = new Font("微软雅黑", 9f);
            _lblFontSize.Location = new Point(240, 108);
            _lblFontSize.Name = "_lblFontSize";
            _lblFontSize.Size = new Size(64, 22);
            _lblFontSize.Text = "字号档位";

            _cboFontSize.DropDownStyle = ComboBoxStyle.DropDownList;
            _cboFontSize.Font = new Font("微软雅黑", 9f);
            _cboFontSize.Location = new Point(240, 128);
            _cboFontSize.Name = "_cboFontSize";
            _cboFontSize.Size = new Size(200, 28);
            _cboFontSize.TabIndex = 1;

            _lblPreviewTitle.AutoSize = false;
            _lblPreviewTitle.Font = new Font("微软雅黑", 9f);
            _lblPreviewTitle.ForeColor = Color.FromArgb(156, 163, 175);
            _lblPreviewTitle.Location = new Point(24, 172);
            _lblPreviewTitle.Name = "_lblPreviewTitle";
            _lblPreviewTitle.Size = new Size(320, 22);

            _previewPanel.BackColor = Color.FromArgb(250, 250, 250);
            _previewPanel.BorderStyle = BorderStyle.FixedSingle;
            _previewPanel.Controls.Add(_previewLabel);
            _previewPanel.Controls.Add(_previewTextBox);
            _previewPanel.Controls.Add(_previewButton);
            _previewPanel.Location = new Point(24, 200);
            _previewPanel.Name = "_previewPanel";
            _previewPanel.Size = new Size(468, 160);
            _previewPanel.TabIndex = 2;

            _previewButton.Font = new Font("微软雅黑", 9f);
            _previewButton.Location = new Point(16, 16);
            _previewButton.Name = "_previewButton";
            _previewButton.Size = new Size(140, 40);
            _previewButton.TabIndex = 0;
            _previewButton.Text = "预览按钮";
            _previewButton.UseVisualStyleBackColor = false;

            _previewTextBox.Font = new Font("微软雅黑", 9f);
            _previewTextBox.Location = new Point(16, 72);
            _previewTextBox.Name = "_previewTextBox";
            _previewTextBox.Size = new Size(200, 28);
            _previewTextBox.TabIndex = 1;
            _previewTextBox.Text = "输入示例文本";

            _previewLabel.Font = new Font("微软雅黑", 9f);
            _previewLabel.Location = new Point(16, 112);
            _previewLabel.Name = "_previewLabel";
            _previewLabel.Size = new Size(200, 22);
            _previewLabel.Text = "提示文字示例（次级）";

            _btnSave.Font = new Font("微软雅黑", 9f);
            _btnSave.Location = new Point(360, 384);
            _btnSave.Name = "_btnSave";
            _btnSave.Size = new Size(120, 34);
            _btnSave.TabIndex = 3;
            _btnSave.Text = "保存";

            _btnReset.Font = new Font("微软雅黑", 9f);
            _btnReset.Ghost = true;
            _btnReset.Location = new Point(24, 384);
            _btnReset.Name = "_btnReset";
            _btnReset.Size = new Size(120, 34);
            _btnReset.TabIndex = 4;
            _btnReset.Text = "恢复默认";

            _lblHint.AutoSize = false;
            _lblHint.Font = new Font("微软雅黑", 9f);
            _lblHint.ForeColor = Color.FromArgb(156, 163, 175);
            _lblHint.Location = new Point(24, 432);
            _lblHint.Name = "_lblHint";
            _lblHint.Size = new Size(468, 22);

            AutoScaleDimensions = new SizeF(6F, 12F);
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(520, 790);
            Controls.Add(_header);
            Controls.Add(_lblHint);
            Controls.Add(_btnReset);
            Controls.Add(_btnSave);
            Controls.Add(_previewPanel);
            Controls.Add(_lblPreviewTitle);
            Controls.Add(_cboFontSize);
            Controls.Add(_lblFontSize);
            Controls.Add(_cboTheme);
            Controls.Add(_lblTheme);
            DoubleBuffered = true;
            Font = new Font("微软雅黑", 9f);
            FormBorderStyle = FormBorderStyle.None;
            KeyPreview = true;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "UiThemeSettingsForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "外观设置";

            _previewPanel.ResumeLayout(false);
            _previewPanel.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        #region 自定义分组调色板（精细调节）

        /// <summary>
        /// Creates the scroll host, registers every color row with its default value, then stacks
        /// the group boxes vertically inside the host.
        /// </summary>
        private void BuildCustomGroups()
        {
            // 分组容器（可滚动）
            var host = new Panel
            {
                Location = new Point(24, 456),
                Size = new Size(468, 300),
                AutoScroll = true,
                BackColor = Color.Transparent
            };
            Controls.Add(host);
            _groupHost = host;

            AddColorItem("窗体", "窗体背景", "windowBack");
            AddColorItem("窗体", "控件背景", "controlBack");

            AddColorItem("文字", "主文字", "textPrimary");
            AddColorItem("文字", "次文字", "textNormal");
            AddColorItem("文字", "弱文字/提示", "textWeak");

            AddColorItem("品牌与按钮", "品牌主色", "brandPrimary");
            AddColorItem("品牌与按钮", "品牌辅色", "brandSecondary");
            AddColorItem("品牌与按钮", "按钮文字", "buttonText");
            AddColorItem("品牌与按钮", "按钮悬浮", "buttonHoverBack");

            AddColorItem("边框与表格", "边框/分隔线", "borderLine");
            AddColorItem("边框与表格", "表格隔行", "rowAlternate");
            AddColorItem("边框与表格", "表格选中", "selectedBack");

            AddColorItem("状态色", "成功渐变起", "successFrom");
            AddColorItem("状态色", "成功渐变止", "successTo");
            AddColorItem("状态色", "警告渐变起", "warningFrom");
            AddColorItem("状态色", "警告渐变止", "warningTo");
            AddColorItem("状态色", "错误渐变起", "errorFrom");
            AddColorItem("状态色", "错误渐变止", "errorTo");

            AddColorItem("卡片与标题栏", "卡片背景", "cardBack");
            AddColorItem("卡片与标题栏", "卡片边框", "cardBorder");
            AddColorItem("卡片与标题栏", "标题栏渐变起", "headerFrom");
            AddColorItem("卡片与标题栏", "标题栏渐变止", "headerTo");

            // y is the top of the next GroupBox; rowY is the row offset inside the current box,
            // starting at 26 below the caption and growing by 30 per row. Example: the two-row
            // window group ends with rowY 86, gets height 96, and the next box starts at y = 106.
            int y = 0;
            string curGroup = null;
            GroupBox curBox = null;
            int rowY = 0;
            foreach (var item in _colorItems)
            {
                if (item.Group != curGroup)
                {
                    if (curBox != null)
                    {
                        curBox.Height = rowY + 10;
                        y += curBox.Height + 10;
                    }
                    curGroup = item.Group;
                    var gb = new GroupBox
                    {
                        Text = item.Group,
                        Font = new Font("微软雅黑", 9f),
                        Location = new Point(0, y)
                    };
                    // Leaves 20 px for the vertical scrollbar, using 440 when the client width is
                    // 20 or less.
                    gb.Width = _groupHost.ClientSize.Width > 20 ? _groupHost.ClientSize.Width - 20 : 440;
                    gb.Height = 60;
                    curBox = gb;
                    _groupHost.Controls.Add(curBox);
                    rowY = 26;
                }

                var lbl = new Label
                {
                    Text = item.Label,
                    Font = new Font("微软雅黑", 9f),
                    AutoSize = true,
                    Location = new Point(14, rowY + 2),
                    BackColor = Color.Transparent
                };
                var btn = new AccentButton
                {
                    Ghost = true,
                    Font = new Font("微软雅黑", 8.5f),
                    Text = ToHex(Color.FromArgb(item.Argb)),
                    Size = new Size(120, 26),
                    Location = new Point(150, rowY)
                };
                // The foreach variable is scoped per iteration, so each button's handler edits its
                // own ColorItem.
                btn.Click += (s, e) => OnGroupColorClick(item);
                item.Button = btn;
                curBox.Controls.Add(lbl);
                curBox.Controls.Add(btn);
                rowY += 30;
            }
            // Closes the last group, which the loop never finalises because no group change
            // follows it.
            if (curBox != null)
            {
                curBox.Height = rowY + 10;
                y += curBox.Height + 10;
            }

            // Placed 14 px below the last group so it scrolls with the rows.
            var noteLbl = new Label
            {
                Text = "注：按钮背景跟随「品牌主色」自动同步；档位徽章/状态语义色为业务色，不随主题改变。",
                Font = new Font("微软雅黑", 8.5f),
                ForeColor = UiTheme.InkWeak,
                AutoSize = true,
                Location = new Point(4, y + 14),
                BackColor = Color.Transparent
            };
            _groupHost.Controls.Add(noteLbl);
        }

        /// <summary>
        /// Seeds Argb from the defaults so each button has a hex text before any working settings
        /// exist.
        /// </summary>
        private void AddColorItem(string group, string label, string field)
        {
            _colorItems.Add(new ColorItem
            {
                Group = group, Label = label, Field = field, Argb = GetDefaultArgb(field)
            });
        }

        /// <summary>
        /// Builds a fresh default settings object on every call and reads the one field from it.
        /// </summary>
        private static int GetDefaultArgb(string field)
        {
            return GetFieldValue(ThemeSettings.GetDefault(), field);
        }

        /// <summary>
        /// Does nothing until `_workSettings` exists; otherwise it copies every field into the row
        /// cache and the button text.
        /// </summary>
        private void SyncColorButtons()
        {
            if (_workSettings == null) return;
            foreach (var item in _colorItems)
            {
                item.Argb = GetFieldValue(_workSettings, item.Field);
                if (item.Button != null)
                    item.Button.Text = ToHex(Color.FromArgb(item.Argb));
            }
        }

        /// <summary>
        /// Alpha is dropped: an ARGB of 0xFF3366CC becomes "#3366CC".
        /// </summary>
        private static string ToHex(Color c) => "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");

        /// <summary>
        /// Rebuilds the working copy from the combo selections, which discards any unsaved color
        /// edits.
        /// </summary>
        private void RefreshWorkSettings()
        {
            _workSettings = BuildCurrentSettings();
            SyncColorButtons();
        }

        #endregion

        #region 数据与预览联动（只操作 _workSettings，预览不污染 Current）

        /// <summary>
        /// A missing selection falls back to "light" and "standard". "custom" loads the stored
        /// custom slot or the defaults, and every other key goes through CreatePreset.
        /// </summary>
        private ThemeSettings BuildCurrentSettings()
        {
            var themeOpt = _cboTheme.SelectedItem as ThemeOption;
            var fontOpt = _cboFontSize.SelectedItem as FontOption;
            var name = themeOpt != null ? themeOpt.Key : "light";
            var level = fontOpt != null ? fontOpt.Level : "standard";

            ThemeSettings result;
            if (name == "custom")
            {
                // 自定义：加载 custom 槽位（无则回默认）
                result = ThemeSettingsManager.LoadCustom()
                         ?? ThemeSettings.GetDefault();
            }
            else
            {
                result = ThemeSettings.CreatePreset(name);
            }
            // Set after the colors are chosen, so the combo's font level overrides whatever level
            // the loaded custom slot stored.
            result.FontSizeLevel = level;
            // Recomputed on every build so the flag matches the values actually chosen.
            result.IsCustomized = !result.IsDefault();
            return result;
        }

        /// <summary>
        /// Uses BuildCurrentSettings only while no working copy exists yet.
        /// </summary>
        private void RebuildPreview()
        {
            // 预览在私有面板渲染
            var preview = _workSettings ?? BuildCurrentSettings();
            // Only the preview panel is themed here, with the settings being edited, so unsaved
            // color edits stay in the preview when only the font size changes.
            GlobalTheme.ApplyTo(_previewPanel, preview, force: true);
        }

        /// <summary>
        /// Cancelling the dialog returns early with nothing changed. An accepted color is written
        /// into the working copy and the row, then applied live to this form before anything is
        /// saved.
        /// </summary>
        private void OnGroupColorClick(ColorItem item)
        {
            if (_workSettings == null) _workSettings = BuildCurrentSettings();
            if (!PickColor(this, item.Label, GetFieldValue(_workSettings, item.Field), out var picked))
                return;

            SetFieldValue(_workSettings, item.Field, picked);
            item.Argb = picked;
            if (item.Button != null)
                item.Button.Text = ToHex(Color.FromArgb(picked));

            // 品牌主色驱动按钮背景
            if (item.Field == "brandPrimary")
            {
                // Button background has no row of its own; it always takes the picked brand color.
                _workSettings.ButtonBack = picked;
            }

            _customDirty = true;

            // Repaints the entire dialog with the unsaved working copy before other open forms are
            // re-themed.
            GlobalTheme.ApplyTo(this, _workSettings, force: true);
            ThemeSettingsManager.ReapplyToOpenForms(this);
            _lblHint.Text = "正在编辑自定义主题（未保存）……";
        }

        /// <summary>
        /// Keys must match the field strings registered in BuildCustomGroups; an unknown key
        /// returns TextPrimary.
        /// </summary>
        private static int GetFieldValue(ThemeSettings s, string field)
        {
            switch (field)
            {
                case "windowBack": return s.WindowBack;
                case "controlBack": return s.ControlBack;
                case "textPrimary": return s.TextPrimary;
                case "textNormal": return s.TextNormal;
                case "textWeak": return s.TextWeak;
                case "brandPrimary": return s.BrandPrimary;
                case "brandSecondary": return s.BrandSecondary;
                case "buttonText": return s.ButtonText;
                case "buttonHoverBack": return s.ButtonHoverBack;
                case "borderLine": return s.BorderLine;
                case "rowAlternate": return s.RowAlternate;
                case "selectedBack": return s.SelectedBack;
                case "successFrom": return s.SuccessFrom;
                case "successTo": return s.SuccessTo;
                case "warningFrom": return s.WarningFrom;
                case "warningTo": return s.WarningTo;
                case "errorFrom": return s.ErrorFrom;
                case "errorTo": return s.ErrorTo;
                case "cardBack": return s.CardBack;
                case "cardBorder": return s.CardBorder;
                case "headerFrom": return s.HeaderFrom;
                case "headerTo": return s.HeaderTo;
            }
            return s.TextPrimary;
        }

        /// <summary>
        /// An unknown key is ignored, so a misspelled field leaves the settings unchanged.
        /// </summary>
        private static void SetFieldValue(ThemeSettings s, string field, int value)
        {
            switch (field)
            {
                case "windowBack": s.WindowBack = value; break;
                case "controlBack": s.ControlBack = value; break;
                case "textPrimary": s.TextPrimary = value; break;
                case "textNormal": s.TextNormal = value; break;
                case "textWeak": s.TextWeak = value; break;
                case "brandPrimary": s.BrandPrimary = value; break;
                case "brandSecondary": s.BrandSecondary = value; break;
                case "buttonText": s.ButtonText = value; break;
                case "buttonHoverBack": s.ButtonHoverBack = value; break;
                case "borderLine": s.BorderLine = value; break;
                case "rowAlternate": s.RowAlternate = value; break;
                case "selectedBack": s.SelectedBack = value; break;
                case "successFrom": s.SuccessFrom = value; break;
                case "successTo": s.SuccessTo = value; break;
                case "warningFrom": s.WarningFrom = value; break;
                case "warningTo": s.WarningTo = value; break;
                case "errorFrom": s.ErrorFrom = value; break;
                case "errorTo": s.ErrorTo = value; break;
                case "cardBack": s.CardBack = value; break;
                case "cardBorder": s.CardBorder = value; break;
                case "headerFrom": s.HeaderFrom = value; break;
                case "headerTo": s.HeaderTo = value; break;
            }
        }

        /// <summary>
        /// Opens the full color dialog at the current value; on cancel it returns false and hands
        /// back the current value unchanged.
        /// </summary>
        private static bool PickColor(Form owner, string title, int currentArgb, out int pickArgb)
        {
            using (var cd = new ColorDialog())
            {
                cd.FullOpen = true;
                cd.Color = Color.FromArgb(currentArgb);
                if (cd.ShowDialog(owner) == DialogResult.OK)
                {
                    pickArgb = cd.Color.ToArgb();
                    return true;
                }
                pickArgb = currentArgb;
                return false;
            }
        }

        /// <summary>
        /// Null or unknown levels map to 0, the standard size.
        /// </summary>
        private static int FindFontIndex(string level)
        {
            switch (level)
            {
                case "large": return 1;
                case "xlarge": return 2;
                default: return 0;
            }
        }

        /// <summary>
        /// Example: after editing colors, choosing the dark preset clears the dirty flag and loses
        /// the edits, while choosing "custom…" keeps them. OnSaveClick relies on this: it selects
        /// "custom…" while the flag is still set, so the saved working copy is not reloaded.
        /// </summary>
        private void OnThemeSelectionChanged(object sender, EventArgs e)
        {
            var themeOpt = _cboTheme.SelectedItem as ThemeOption;
            // 选预设是显式选择，重置 dirty，预览即选中的预设；选“自定义”且无未保存的调节时，
            // 编辑态改为已存的自定义配色（有调节时保留调节，如保存后回到“自定义…”）
            if (themeOpt != null && (themeOpt.Key != "custom" || !_customDirty))
            {
                _customDirty = false;
                RefreshWorkSettings();
            }
            RebuildPreview();
        }

        /// <summary>
        /// Only the font level of the working copy changes, so edited colors survive.
        /// </summary>
        private void OnFontSelectionChanged(object sender, EventArgs e)
        {
            // 字号联动（保留已编辑的颜色），并保持工作态字号同步
            if (_workSettings != null)
            {
                var fontOpt = _cboFontSize.SelectedItem as FontOption;
                if (fontOpt != null) _workSettings.FontSizeLevel = fontOpt.Level;
            }
            RebuildPreview();
        }

        /// <summary>
        /// In the dirty case the working copy itself is saved, so setting Name to "custom" also
        /// renames `_workSettings`. Otherwise a fresh object is rebuilt from the combo selections.
        /// </summary>
        private void OnSaveClick(object sender, EventArgs e)
        {
            ThemeSettings snapshot;
            bool ok;
            if (_customDirty)
            {
                // 自定义：把编辑态作为自定义主题持久化
                snapshot = _workSettings;
                snapshot.Name = "custom";
                ok = ThemeSettingsManager.SaveCustom(snapshot);
                // 下拉选中回到“自定义…”
                var customIdx = ThemeOptionIndexOfKey("custom");
                // Changing the index fires OnThemeSelectionChanged while `_customDirty` is still
                // true, which keeps the working copy.
                if (customIdx >= 0 && _cboTheme.SelectedIndex != customIdx)
                    _cboTheme.SelectedIndex = customIdx;
            }
            else
            {
                snapshot = BuildCurrentSettings();
                ok = ThemeSettingsManager.Save(snapshot);
            }
            GlobalTheme.ApplyTo(this, snapshot, force: true);
            ThemeSettingsManager.ReapplyToOpenForms(this);
            // Reads Current after saving so the title shows what the manager now holds.
            SeedPreviewLabel(ThemeSettingsManager.Current);
            // Reads `_customDirty` before it is cleared below to choose the matching message.
            _lblHint.Text = ok
                ? (_customDirty ? "已保存自定义主题（ui-theme.custom.json）并生效；重启后仍会保留。" : "已保存并生效；重启后仍会保留。")
                : "保存失败，详见日志。";
            _customDirty = false;
        }

        /// <summary>
        /// Setting SelectedIndex to 0 fires no event when it is already 0, so the working copy and
        /// preview are refreshed explicitly afterwards.
        /// </summary>
        private void OnResetClick(object sender, EventArgs e)
        {
            ThemeSettingsManager.ResetToDefault();
            if (_cboTheme.Items.Count > 0) _cboTheme.SelectedIndex = 0;
            if (_cboFontSize.Items.Count > 0) _cboFontSize.SelectedIndex = 0;
            _customDirty = false;
            RefreshWorkSettings();
            RebuildPreview();
            SeedPreviewLabel(ThemeSettingsManager.Current);
            _lblHint.Text = "已恢复默认主题并保存。";
        }

        #endregion
    }
}
