namespace NorveDex.Ui.Framework
{
    partial class CommandCenterForm
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.SplitContainer _split;
        private System.Windows.Forms.TreeView _tree;

        private System.Windows.Forms.Label _lblNameTitle;
        private System.Windows.Forms.Label _lblName;
        private System.Windows.Forms.Label _lblCategoryTitle;
        private System.Windows.Forms.Label _lblCategory;
        private System.Windows.Forms.Label _lblSourceTitle;
        private System.Windows.Forms.Label _lblSource;
        private System.Windows.Forms.Label _lblStatusTitle;
        private System.Windows.Forms.Label _lblStatus;
        private System.Windows.Forms.Label _lblNotesTitle;
        private System.Windows.Forms.Label _lblNotes;

        private System.Windows.Forms.Button _btnRun;
        private System.Windows.Forms.Label _lblRunInfoTitle;
        private System.Windows.Forms.TextBox _txtRunInfo;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this._split = new System.Windows.Forms.SplitContainer();
            this._tree = new System.Windows.Forms.TreeView();

            this._lblNameTitle = new System.Windows.Forms.Label();
            this._lblName = new System.Windows.Forms.Label();
            this._lblCategoryTitle = new System.Windows.Forms.Label();
            this._lblCategory = new System.Windows.Forms.Label();
            this._lblSourceTitle = new System.Windows.Forms.Label();
            this._lblSource = new System.Windows.Forms.Label();
            this._lblStatusTitle = new System.Windows.Forms.Label();
            this._lblStatus = new System.Windows.Forms.Label();
            this._lblNotesTitle = new System.Windows.Forms.Label();
            this._lblNotes = new System.Windows.Forms.Label();

            this._btnRun = new System.Windows.Forms.Button();
            this._lblRunInfoTitle = new System.Windows.Forms.Label();
            this._txtRunInfo = new System.Windows.Forms.TextBox();

            this._split.BeginInit();
            this._split.Panel1.SuspendLayout();
            this._split.Panel2.SuspendLayout();
            this._split.SuspendLayout();
            this.SuspendLayout();

            // _split：左侧命令树 + 右侧属性 / 运行（可拖拽分割）
            this._split.Dock = System.Windows.Forms.DockStyle.Fill;
            this._split.Name = "_split";
            this._split.Location = new System.Drawing.Point(0, 0);
            this._split.Panel1.Controls.Add(this._tree);
            this._split.Panel2.Controls.Add(this._lblNameTitle);
            this._split.Panel2.Controls.Add(this._lblName);
            this._split.Panel2.Controls.Add(this._lblCategoryTitle);
            this._split.Panel2.Controls.Add(this._lblCategory);
            this._split.Panel2.Controls.Add(this._lblSourceTitle);
            this._split.Panel2.Controls.Add(this._lblSource);
            this._split.Panel2.Controls.Add(this._lblStatusTitle);
            this._split.Panel2.Controls.Add(this._lblStatus);
            this._split.Panel2.Controls.Add(this._lblNotesTitle);
            this._split.Panel2.Controls.Add(this._lblNotes);
            this._split.Panel2.Controls.Add(this._btnRun);
            this._split.Panel2.Controls.Add(this._lblRunInfoTitle);
            this._split.Panel2.Controls.Add(this._txtRunInfo);
            this._split.Size = new System.Drawing.Size(900, 560);
            this._split.SplitterDistance = 300;
            this._split.TabIndex = 0;

            // _tree
            this._tree.Dock = System.Windows.Forms.DockStyle.Fill;
            this._tree.HideSelection = false;
            this._tree.Location = new System.Drawing.Point(0, 0);
            this._tree.Name = "_tree";
            this._tree.Size = new System.Drawing.Size(300, 560);
            this._tree.TabIndex = 0;

            // ---- 右侧属性面板标签 ----
            // 行1：显示名
            this._lblNameTitle.AutoSize = false;
            this._lblNameTitle.Location = new System.Drawing.Point(12, 14);
            this._lblNameTitle.Name = "_lblNameTitle";
            this._lblNameTitle.Size = new System.Drawing.Size(56, 17);
            this._lblNameTitle.TabIndex = 0;
            this._lblNameTitle.Text = "显示名：";

            this._lblName.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
            this._lblName.AutoEllipsis = true;
            this._lblName.Location = new System.Drawing.Point(80, 14);
            this._lblName.Name = "_lblName";
            this._lblName.Size = new System.Drawing.Size(500, 17);
            this._lblName.TabIndex = 1;

            // 行2：分类
            this._lblCategoryTitle.AutoSize = false;
            this._lblCategoryTitle.Location = new System.Drawing.Point(12, 42);
            this._lblCategoryTitle.Name = "_lblCategoryTitle";
            this._lblCategoryTitle.Size = new System.Drawing.Size(56, 17);
            this._lblCategoryTitle.TabIndex = 2;
            this._lblCategoryTitle.Text = "分　类：";

            this._lblCategory.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
            this._lblCategory.AutoEllipsis = true;
            this._lblCategory.Location = new System.Drawing.Point(80, 42);
            this._lblCategory.Name = "_lblCategory";
            this._lblCategory.Size = new System.Drawing.Size(500, 17);
            this._lblCategory.TabIndex = 3;

            // 行3：VBA 源路径
            this._lblSourceTitle.AutoSize = false;
            this._lblSourceTitle.Location = new System.Drawing.Point(12, 70);
            this._lblSourceTitle.Name = "_lblSourceTitle";
            this._lblSourceTitle.Size = new System.Drawing.Size(56, 17);
            this._lblSourceTitle.TabIndex = 4;
            this._lblSourceTitle.Text = "源路径：";

            this._lblSource.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
            this._lblSource.AutoEllipsis = true;
            this._lblSource.Location = new System.Drawing.Point(80, 70);
            this._lblSource.Name = "_lblSource";
            this._lblSource.Size = new System.Drawing.Size(500, 17);
            this._lblSource.TabIndex = 5;

            // 行4：状态
            this._lblStatusTitle.AutoSize = false;
            this._lblStatusTitle.Location = new System.Drawing.Point(12, 98);
            this._lblStatusTitle.Name = "_lblStatusTitle";
            this._lblStatusTitle.Size = new System.Drawing.Size(56, 17);
            this._lblStatusTitle.TabIndex = 6;
            this._lblStatusTitle.Text = "状　态：";

            this._lblStatus.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
            this._lblStatus.AutoEllipsis = true;
            this._lblStatus.AutoSize = false;
            this._lblStatus.Location = new System.Drawing.Point(80, 98);
            this._lblStatus.Name = "_lblStatus";
            this._lblStatus.Size = new System.Drawing.Size(500, 17);
            this._lblStatus.TabIndex = 7;

            // 行5：说明
            this._lblNotesTitle.AutoSize = false;
            this._lblNotesTitle.Location = new System.Drawing.Point(12, 126);
            this._lblNotesTitle.Name = "_lblNotesTitle";
            this._lblNotesTitle.Size = new System.Drawing.Size(56, 17);
            this._lblNotesTitle.TabIndex = 8;
            this._lblNotesTitle.Text = "说　明：";

            this._lblNotes.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
            this._lblNotes.Location = new System.Drawing.Point(80, 126);
            this._lblNotes.Name = "_lblNotes";
            this._lblNotes.Size = new System.Drawing.Size(500, 40);
            this._lblNotes.TabIndex = 9;

            // _btnRun
            this._btnRun.Location = new System.Drawing.Point(15, 185);
            this._btnRun.Name = "_btnRun";
            this._btnRun.Size = new System.Drawing.Size(88, 30);
            this._btnRun.TabIndex = 10;
            this._btnRun.Text = "运行";
            this._btnRun.UseVisualStyleBackColor = true;

            // _lblRunInfoTitle
            this._lblRunInfoTitle.AutoSize = false;
            this._lblRunInfoTitle.Location = new System.Drawing.Point(12, 218);
            this._lblRunInfoTitle.Name = "_lblRunInfoTitle";
            this._lblRunInfoTitle.Size = new System.Drawing.Size(68, 17);
            this._lblRunInfoTitle.TabIndex = 11;
            this._lblRunInfoTitle.Text = "运行信息：";

            // _txtRunInfo
            this._txtRunInfo.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
            this._txtRunInfo.BackColor = System.Drawing.SystemColors.Window;
            this._txtRunInfo.Location = new System.Drawing.Point(12, 240);
            this._txtRunInfo.Multiline = true;
            this._txtRunInfo.Name = "_txtRunInfo";
            this._txtRunInfo.ReadOnly = true;
            this._txtRunInfo.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this._txtRunInfo.Size = new System.Drawing.Size(568, 308);
            this._txtRunInfo.TabIndex = 12;

            // CommandCenterForm
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(900, 560);
            this.Controls.Add(this._split);
            this.Font = new System.Drawing.Font("微软雅黑", 9F);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(720, 420);
            this.Name = "CommandCenterForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "功能面板";

            this._split.Panel1.ResumeLayout(false);
            this._split.Panel2.ResumeLayout(false);
            this._split.Panel2.PerformLayout();
            this._split.EndInit();
            this._split.ResumeLayout(false);

            this.ResumeLayout(false);
        }
    }
}
