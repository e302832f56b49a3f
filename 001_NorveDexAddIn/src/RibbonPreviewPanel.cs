/*
 * Renders a plugin's commands as a toolbar-style preview. UpdatePreview groups commands by
 * category in key order, builds one bordered panel per group with a button per command, and places
 * the panels in a scrolling flow layout. Buttons are coloured by each command's Ribbon flag.
 * Clicking a button flips that flag on the caller's CommandItem in place, raises RibbonToggled,
 * and rebuilds the whole preview from the stored list. The placeholder label is reused and moves
 * between the flow layout and the control itself, while group panels are disposed on each rebuild
 * or Clear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using NorveDex.HostAbstraction.Commands;
using NorveDex.Platform.Theme;

namespace NorveDex.AddIn
{
    /// <summary>
    /// 插件面板 Ribbon 布局预览控件
    /// 按 Category 分组，以工具栏样式排列
    /// </summary>
    public class RibbonPreviewPanel : UserControl
    {
        private FlowLayoutPanel _flowLayout;
        private Label _lblPlaceholder;
        /// <summary>
        /// The list last passed to UpdatePreview, kept so a button click can re-render the same
        /// items after changing one of them.
        /// </summary>
        private List<CommandItem> _commands;
        /// <summary>分组标题与命令按钮的字体：所有预览共用，不随面板释放。</summary>
        private static readonly Font CategoryFont = new Font("微软雅黑", 8F, FontStyle.Bold);
        private static readonly Font ButtonFont = new Font("微软雅黑", 8F);

        /// <summary>
        /// Set by UpdatePreview and reset to null by Clear; a button click passes it back into
        /// UpdatePreview.
        /// </summary>
        public string CurrentPluginId { get; private set; }

        /// <summary>布局变更后（如 Ribbon(是)切换）触发，供外层面板保存状态。</summary>
        public event EventHandler RibbonToggled;

        public RibbonPreviewPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 更新预览：按 Category 分组渲染 Ribbon 布局
        /// </summary>
        public void UpdatePreview(string pluginId, List<CommandItem> commands)
        {
            CurrentPluginId = pluginId;
            _commands = commands;
            // Detaches whichever of the placeholder or the flow layout is currently shown; neither
            // is disposed by this.
            Controls.Clear();
            
            // 重新挂载 FlowLayout；上次预览的分组面板（连同按钮）释放，占位标签留用
            Controls.Add(_flowLayout);
            // ToList copies the controls before disposing, because disposing a control removes it
            // from the collection being iterated; the placeholder is excluded because the same
            // label is shown again for empty input and by Clear.
            foreach (Control old in _flowLayout.Controls.Cast<Control>().Where(c => c != _lblPlaceholder).ToList()) old.Dispose();
            _flowLayout.Controls.Clear();

            // Null and empty lists both show the placeholder inside the flow layout, with the
            // plugin id in its text.
            if (commands == null || commands.Count == 0)
            {
                _lblPlaceholder.Text = "插件 \"" + pluginId + "\" 无命令";
                _flowLayout.Controls.Add(_lblPlaceholder);
                return;
            }

            // 按 Category 分组
            var grouped = commands.GroupBy(c => string.IsNullOrEmpty(c.Category) ? "未分类" : c.Category)
                                 .OrderBy(g => g.Key);

            foreach (var group in grouped)
            {
                var groupPanel = CreateGroupPanel(group.Key, group.ToList());
                _flowLayout.Controls.Add(groupPanel);
            }

            // 预览区跟随用户当前自定义配色（若启用）
            try
            {
                // Runs after all group panels exist, so the theme call sees the newly built
                // controls; any exception here is swallowed and the built-in colours stay.
                var s = NorveDex.Platform.Theme.ThemeSettingsManager.Current;
                if (s != null && !s.IsDefault())
                    NorveDex.Ui.Framework.Ui.Theme.GlobalTheme.ApplyTo(this, s, force: false);
            }
            catch { }
        }

        /// <summary>
        /// 清空预览
        /// </summary>
        public void Clear()
        {
            CurrentPluginId = null;
            Controls.Clear();
            // Same disposal as UpdatePreview, but the placeholder is added to the control directly
            // rather than into the flow layout.
            foreach (Control old in _flowLayout.Controls.Cast<Control>().Where(c => c != _lblPlaceholder).ToList()) old.Dispose();
            _flowLayout.Controls.Clear();
            _lblPlaceholder.Text = "选择插件节点以预览 Ribbon 布局";
            Controls.Add(_lblPlaceholder);
        }

        #region 渲染辅助

        private Panel CreateGroupPanel(string category, List<CommandItem> commands)
        {
            // Owns its category label, button flow and buttons, so disposing the panel on the next
            // rebuild disposes them all.
            var outerPanel = new Panel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(4),
                Padding = new Padding(6, 4, 6, 4),
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };

            // Category 标题
            var lblCategory = new Label
            {
                Text = category,
                Font = CategoryFont,
                ForeColor = Color.FromArgb(55, 65, 81),
                Dock = DockStyle.Top,
                Height = 20,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(2, 0, 0, 0)
            };
            outerPanel.Controls.Add(lblCategory);

            // 命令按钮容器
            var btnFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(2),
                Top = lblCategory.Height
            };

            foreach (var cmd in commands)
            {
                var btn = new Button
                {
                    Text = cmd.Name ?? cmd.Id ?? "?",
                    Size = new Size(80, 56),
                    Margin = new Padding(2),
                    Font = ButtonFont,
                    TextAlign = ContentAlignment.BottomCenter,
                    FlatStyle = FlatStyle.Flat,
                    Enabled = true,
                    Cursor = Cursors.Hand
                };

                // 根据 Ribbon 状态着色：Ribbon(是) vs Ribbon(否)
                if (cmd.Ribbon)
                {
                    btn.BackColor = UiTheme.BrandFrom;
                    btn.ForeColor = Color.White;
                }
                else
                {
                    btn.BackColor = UiTheme.PageBack;
                    btn.ForeColor = UiTheme.InkNormal;
                }

                // 状态边框
                if (string.Equals(cmd.Status, "DONE", StringComparison.OrdinalIgnoreCase))
                {
                    btn.FlatAppearance.BorderColor = UiTheme.SuccessBorder;
                    btn.FlatAppearance.BorderSize = 1;
                }

                // Captures this iteration's cmd, so each button toggles only its own command.
                btn.Click += (s, ev) =>
                {
                    // 本地预览：直接切换状态（保存由外层统一处理）
                    cmd.Ribbon = !cmd.Ribbon;
                    RibbonToggled?.Invoke(this, EventArgs.Empty);
                    // The rebuild disposes every group panel, including the one holding this
                    // button, and recreates the buttons with colours matching the new flags.
                    UpdatePreview(CurrentPluginId, _commands);
                };

                btnFlow.Controls.Add(btn);
            }

            outerPanel.Controls.Add(btnFlow);
            // Explicit height is the label's 20 pixels plus the button flow height plus 8; the
            // panel is also AutoSize with GrowAndShrink, so layout can resize it.
            outerPanel.Height = lblCategory.Height + btnFlow.Height + 8;

            return outerPanel;
        }

        #endregion

        #region 设计器生成代码

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// The designer container, the flow layout and the placeholder are disposed here, as either
        /// may be detached from Controls at this point; the other child controls go through
        /// base.Dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            if (disposing)
            {
                _flowLayout.Dispose();
                _lblPlaceholder.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this._flowLayout = new System.Windows.Forms.FlowLayoutPanel();
            this._lblPlaceholder = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // _flowLayout
            // 
            this._flowLayout.AutoScroll = true;
            this._flowLayout.BackColor = System.Drawing.Color.FromArgb(249, 250, 251);
            this._flowLayout.Dock = System.Windows.Forms.DockStyle.Fill;
            this._flowLayout.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
            this._flowLayout.Name = "_flowLayout";
            this._flowLayout.Padding = new System.Windows.Forms.Padding(6);
            this._flowLayout.WrapContents = true;
            // 
            // _lblPlaceholder
            // 
            this._lblPlaceholder.BackColor = System.Drawing.Color.FromArgb(249, 250, 251);
            this._lblPlaceholder.Dock = System.Windows.Forms.DockStyle.Fill;
            this._lblPlaceholder.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._lblPlaceholder.ForeColor = System.Drawing.Color.FromArgb(156, 163, 175);
            this._lblPlaceholder.Name = "_lblPlaceholder";
            this._lblPlaceholder.Text = "选择插件节点以预览 Ribbon 布局";
            this._lblPlaceholder.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // RibbonPreviewPanel
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(249, 250, 251);
            this.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.Controls.Add(this._lblPlaceholder);
            this.Name = "RibbonPreviewPanel";
            this.Size = new System.Drawing.Size(320, 240);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
