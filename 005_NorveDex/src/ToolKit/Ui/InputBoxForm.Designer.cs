namespace NorveDex.ToolKit.Ui
{
    partial class InputBoxForm
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Label _prompt;
        private System.Windows.Forms.TextBox _text;
        private System.Windows.Forms.Button _ok;
        private System.Windows.Forms.Button _cancel;

        /// <summary>无参构造（供设计器使用）。</summary>
        public InputBoxForm()
        {
            InitializeComponent();
            ApplyThemeNow();
        }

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
            this._prompt = new System.Windows.Forms.Label();
            this._text = new System.Windows.Forms.TextBox();
            this._ok = new System.Windows.Forms.Button();
            this._cancel = new System.Windows.Forms.Button();

            this.SuspendLayout();

            // _prompt
            this._prompt.AutoSize = false;
            this._prompt.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._prompt.Location = new System.Drawing.Point(16, 18);
            this._prompt.Name = "_prompt";
            this._prompt.Size = new System.Drawing.Size(348, 20);
            this._prompt.TabIndex = 0;
            this._prompt.Text = "请输入：";

            // _text
            this._text.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._text.Location = new System.Drawing.Point(16, 44);
            this._text.Name = "_text";
            this._text.Size = new System.Drawing.Size(348, 23);
            this._text.TabIndex = 1;

            // _ok
            this._ok.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._ok.Location = new System.Drawing.Point(206, 80);
            this._ok.Name = "_ok";
            this._ok.Size = new System.Drawing.Size(76, 28);
            this._ok.TabIndex = 2;
            this._ok.Text = "确定";
            this._ok.UseVisualStyleBackColor = true;
            this._ok.DialogResult = System.Windows.Forms.DialogResult.OK;

            // _cancel
            this._cancel.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._cancel.Location = new System.Drawing.Point(288, 80);
            this._cancel.Name = "_cancel";
            this._cancel.Size = new System.Drawing.Size(76, 28);
            this._cancel.TabIndex = 3;
            this._cancel.Text = "取消";
            this._cancel.UseVisualStyleBackColor = true;
            this._cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;

            // InputBoxForm
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(380, 120);
            this.Controls.Add(this._prompt);
            this.Controls.Add(this._text);
            this.Controls.Add(this._ok);
            this.Controls.Add(this._cancel);
            this.Font = new System.Drawing.Font("微软雅黑", 9F);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "InputBoxForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.AcceptButton = this._ok;
            this.CancelButton = this._cancel;

            this.ResumeLayout(false);
        }
    }
}
