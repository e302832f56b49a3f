/*
 * Edits one CommandItem in place through a modal form: the constructor records the item's starting
 * Id, builds a two-column grid of labels and inputs, copies the item's values into the inputs,
 * then applies the global theme. Clicking OK writes the trimmed input values back onto the same
 * object and closes the form with DialogResult.OK. Cancel closes the form without touching the
 * object. The two list fields are shown as comma-joined text and split back into arrays on save.
 * Before that save, SaveCommand sets OriginalId if it is empty, so CommandJsonWriter can still
 * find the command's record in the file after an Id edit.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using NorveDex.HostAbstraction.Commands;
using NorveDex.Platform.Theme;
using NorveDex.Ui.Framework.Ui.Theme;

namespace NorveDex.AddIn
{
    /// <summary>
    /// 命令属性编辑对话框。
    /// </summary>
    public class CommandEditorDialog : Form
    {
        /// <summary>
        /// The caller's own object, which is mutated directly; the changes are only made when OK is
        /// clicked.
        /// </summary>
        private readonly CommandItem _command;
        /// <summary>
        /// Taken before any edit, so it holds the Id the record had when the dialog opened.
        /// </summary>
        private readonly string _originalId;

        private System.ComponentModel.IContainer components;
        private Label _lblId;
        private Label _lblName;
        private Label _lblCategory;
        private Label _lblIcon;
        private Label _lblType;
        private Label _lblVbaSource;
        private Label _lblStatus;
        private Label _lblNotes;
        private Label _lblVbaModules;
        private Label _lblDepends;
        private Label _lblAiExposed;
        private Label _lblAiDescription;
        private Label _lblAiParams;
        private TextBox _txtId;
        private TextBox _txtName;
        private TextBox _txtCategory;
        private TextBox _txtIcon;
        private TextBox _txtType;
        private TextBox _txtVbaSource;
        private TextBox _txtStatus;
        private TextBox _txtNotes;
        private TextBox _txtVbaModules;
        private TextBox _txtDepends;
        private TextBox _txtAiDescription;
        private TextBox _txtAiParams;
        private CheckBox _chkRibbon;
        private CheckBox _chkAiExposed;
        private AccentButton _btnOK;
        private AccentButton _btnCancel;
        private TableLayoutPanel _layoutMain;
        private Panel _panelButtons;

        /// <summary>
        /// Controls must exist before LoadCommand fills them, and the theme is applied last, over
        /// the fully built control tree.
        /// </summary>
        public CommandEditorDialog(CommandItem command)
        {
            _command = command ?? throw new ArgumentNullException(nameof(command));
            _originalId = command.Id;

            InitializeComponent();
            LoadCommand();
            GlobalTheme.ApplyTo(this, false);
        }

        private void LoadCommand()
        {
            _txtId.Text = _command.Id ?? "";
            _txtName.Text = _command.Name ?? "";
            _txtCategory.Text = _command.Category ?? "";
            _txtIcon.Text = _command.Icon ?? "";
            _txtType.Text = _command.Type ?? "";
            _txtVbaSource.Text = _command.VbaSource ?? "";
            _txtStatus.Text = _command.Status ?? "";
            _txtNotes.Text = _command.Notes ?? "";
            _chkRibbon.Checked = _command.Ribbon;
            _chkAiExposed.Checked = _command.AiExposed;
            _txtAiDescription.Text = _command.AiDescription ?? "";
            _txtAiParams.Text = _command.AiParams ?? "";
            // Joined with ", " so that ParseStringArray can split it back into the same items; a
            // null array shows as an empty box.
            _txtVbaModules.Text = _command.VbaModules != null ? string.Join(", ", _command.VbaModules) : "";
            _txtDepends.Text = _command.Depends != null ? string.Join(", ", _command.Depends) : "";
        }

        private void SaveCommand()
        {
            // 保留原始 ID，写回时用于匹配原记录
            if (string.IsNullOrEmpty(_command.OriginalId))
            {
                // Only set when empty, so the first known Id survives repeated edits: renaming "a"
                // to "b" and later "b" to "c" keeps OriginalId "a".
                _command.OriginalId = _originalId;
            }

            _command.Id = _txtId.Text.Trim();
            _command.Name = _txtName.Text.Trim();
            _command.Category = _txtCategory.Text.Trim();
            _command.Icon = _txtIcon.Text.Trim();
            _command.Type = _txtType.Text.Trim();
            _command.VbaSource = _txtVbaSource.Text.Trim();
            _command.Status = _txtStatus.Text.Trim();
            _command.Notes = _txtNotes.Text.Trim();
            _command.Ribbon = _chkRibbon.Checked;
            _command.AiExposed = _chkAiExposed.Checked;
            _command.AiDescription = _txtAiDescription.Text.Trim();
            _command.AiParams = _txtAiParams.Text.Trim();
            // An empty box becomes an empty array, never null.
            _command.VbaModules = ParseStringArray(_txtVbaModules.Text);
            _command.Depends = ParseStringArray(_txtDepends.Text);
        }

        private static string[] ParseStringArray(string text)
        {
            // Blank or whitespace-only text gives an empty array rather than a single empty item.
            if (string.IsNullOrWhiteSpace(text)) return new string[0];
            // Both the ASCII comma and the full-width comma separate items, so "A， B,,C " yields
            // ["A", "B", "C"].
            return text.Split(new[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries)
                       .Select(s => s.Trim())
                       .Where(s => !string.IsNullOrEmpty(s))
                       .ToArray();
        }

        private void OnOKClick(object sender, EventArgs e)
        {
            // Values are saved before DialogResult is set, so a caller that checks for OK always
            // sees the updated object.
            SaveCommand();
            DialogResult = DialogResult.OK;
            Close();
        }

        private void OnCancelClick(object sender, EventArgs e)
        {
            // Nothing is written back, although the edits remain in the text boxes until the form
            // is disposed.
            DialogResult = DialogResult.Cancel;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds 14 rows of label/input pairs, with an empty label in row 7 beside the Ribbon
        /// checkbox, and a bottom panel whose buttons are placed from the panel width at build
        /// time.
        /// </summary>
        private void InitializeComponent()
        {
            _lblId = new Label();
            _lblName = new Label();
            _lblCategory = new Label();
            _lblIcon = new Label();
            _lblType = new Label();
            _lblVbaSource = new Label();
            _lblStatus = new Label();
            _lblNotes = new Label();
            _lblVbaModules = new Label();
            _lblDepends = new Label();
            _lblAiExposed = new Label();
            _lblAiDescription = new Label();
            _lblAiParams = new Label();

            _txtId = new TextBox();
            _txtName = new TextBox();
            _txtCategory = new TextBox();
            _txtIcon = new TextBox();
            _txtType = new TextBox();
            _txtVbaSource = new TextBox();
            _txtStatus = new TextBox();
            _txtNotes = new TextBox();
            _txtVbaModules = new TextBox();
            _txtDepends = new TextBox();
            _txtAiDescription = new TextBox();
            _txtAiParams = new TextBox();
            _chkRibbon = new CheckBox();
            _chkAiExposed = new CheckBox();

            _btnOK = new AccentButton();
            _btnCancel = new AccentButton();

            _layoutMain = new TableLayoutPanel();
            _panelButtons = new Panel();

            _layoutMain.SuspendLayout();
            _panelButtons.SuspendLayout();
            this.SuspendLayout();

            // _layoutMain 填充主区域，按钮面板置于对话框底部
            _layoutMain.ColumnCount = 2;
            _layoutMain.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            _layoutMain.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            _layoutMain.RowCount = 14;
            _layoutMain.Dock = DockStyle.Fill;
            _layoutMain.Location = new Point(0, 0);
            _layoutMain.Padding = new Padding(12);
            _layoutMain.Name = "_layoutMain";

            // 标签列表行
            _lblId.Text = "Id:";
            _lblName.Text = "Name:";
            _lblCategory.Text = "Category:";
            _lblIcon.Text = "Icon:";
            _lblType.Text = "Type:";
            _lblVbaSource.Text = "VbaSource:";
            _lblStatus.Text = "Status:";
            _lblNotes.Text = "Notes:";
            _lblVbaModules.Text = "VbaModules:";
            _lblDepends.Text = "Depends:";
            _lblAiExposed.Text = "AI 暴露:";
            _lblAiDescription.Text = "AI 描述:";
            _lblAiParams.Text = "AI 参数:";

            foreach (var lbl in new[]
            {
                _lblId, _lblName, _lblCategory, _lblIcon, _lblType,
                _lblVbaSource, _lblStatus, _lblNotes, _lblVbaModules, _lblDepends,
                _lblAiExposed, _lblAiDescription, _lblAiParams
            })
            {
                lbl.Font = new Font("微软雅黑", 9F);
                lbl.ForeColor = Color.FromArgb(55, 65, 81);
                lbl.Dock = DockStyle.Fill;
                lbl.TextAlign = ContentAlignment.MiddleLeft;
            }

            // 输入控件
            foreach (var txt in new[]
            {
                _txtId, _txtName, _txtCategory, _txtIcon, _txtType,
                _txtVbaSource, _txtStatus, _txtVbaModules, _txtDepends,
                _txtAiDescription, _txtAiParams
            })
            {
                txt.Font = new Font("微软雅黑", 9F);
                txt.Dock = DockStyle.Fill;
                txt.Margin = new Padding(0, 3, 0, 3);
            }

            _txtNotes.Multiline = true;
            _txtNotes.Height = 60;
            _txtNotes.Font = new Font("微软雅黑", 9F);
            _txtNotes.Dock = DockStyle.Fill;
            _txtNotes.Margin = new Padding(0, 3, 0, 3);

            _txtAiDescription.Multiline = true;
            _txtAiDescription.Height = 50;

            _txtAiParams.Multiline = true;
            _txtAiParams.Height = 50;

            _chkRibbon.Text = "直接上 Ribbon（每插件最多 0~1 个）";
            _chkRibbon.Font = new Font("微软雅黑", 9F);
            _chkRibbon.ForeColor = Color.FromArgb(55, 65, 81);
            _chkRibbon.Dock = DockStyle.Fill;
            _chkRibbon.Margin = new Padding(0, 3, 0, 3);

            _chkAiExposed.Text = "允许 AI 调用（McpBridge 可见）";
            _chkAiExposed.Font = new Font("微软雅黑", 9F);
            _chkAiExposed.ForeColor = Color.FromArgb(55, 65, 81);
            _chkAiExposed.Dock = DockStyle.Fill;
            _chkAiExposed.Margin = new Padding(0, 3, 0, 3);

            // 第 0-13 行
            _layoutMain.Controls.Add(_lblId, 0, 0); _layoutMain.Controls.Add(_txtId, 1, 0);
            _layoutMain.Controls.Add(_lblName, 0, 1); _layoutMain.Controls.Add(_txtName, 1, 1);
            _layoutMain.Controls.Add(_lblCategory, 0, 2); _layoutMain.Controls.Add(_txtCategory, 1, 2);
            _layoutMain.Controls.Add(_lblIcon, 0, 3); _layoutMain.Controls.Add(_txtIcon, 1, 3);
            _layoutMain.Controls.Add(_lblType, 0, 4); _layoutMain.Controls.Add(_txtType, 1, 4);
            _layoutMain.Controls.Add(_lblVbaSource, 0, 5); _layoutMain.Controls.Add(_txtVbaSource, 1, 5);
            _layoutMain.Controls.Add(_lblStatus, 0, 6); _layoutMain.Controls.Add(_txtStatus, 1, 6);
            _layoutMain.Controls.Add(new Label(), 0, 7); _layoutMain.Controls.Add(_chkRibbon, 1, 7);
            _layoutMain.Controls.Add(_lblNotes, 0, 8); _layoutMain.Controls.Add(_txtNotes, 1, 8);
            // Row styles go by index: rows 0-7 stay AutoSize so the fixed heights land on Notes (8),
            // AI 描述 (12) and AI 参数 (13).
            for (int i = 0; i < 8; i++) _layoutMain.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _layoutMain.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
            _layoutMain.Controls.Add(_lblVbaModules, 0, 9); _layoutMain.Controls.Add(_txtVbaModules, 1, 9);
            _layoutMain.Controls.Add(_lblDepends, 0, 10); _layoutMain.Controls.Add(_txtDepends, 1, 10);
            _layoutMain.Controls.Add(_lblAiExposed, 0, 11); _layoutMain.Controls.Add(_chkAiExposed, 1, 11);
            _layoutMain.Controls.Add(_lblAiDescription, 0, 12); _layoutMain.Controls.Add(_txtAiDescription, 1, 12);
            for (int i = 9; i < 12; i++) _layoutMain.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _layoutMain.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            _layoutMain.Controls.Add(_lblAiParams, 0, 13); _layoutMain.Controls.Add(_txtAiParams, 1, 13);
            _layoutMain.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));

            // AccentButton 样式
            _btnOK.Text = "确定";
            _btnOK.Size = new Size(80, 30);
            _btnOK.Font = new Font("微软雅黑", 9F);
            _btnOK.Cursor = Cursors.Hand;
            _btnOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _btnOK.Click += OnOKClick;

            _btnCancel.Text = "取消";
            _btnCancel.Size = new Size(80, 30);
            _btnCancel.Font = new Font("微软雅黑", 9F);
            _btnCancel.Ghost = true;
            _btnCancel.Cursor = Cursors.Hand;
            _btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            _btnCancel.Click += OnCancelClick;

            // 底部按钮面板：Dock=Bottom，放 OK/Cancel
            _panelButtons.Dock = DockStyle.Bottom;
            _panelButtons.Height = 44;
            _panelButtons.BackColor = Color.FromArgb(249, 250, 251);
            _panelButtons.Controls.Add(_btnCancel);
            _panelButtons.Controls.Add(_btnOK);
            _btnOK.Location = new Point(_panelButtons.Width - 180, 7);
            _btnCancel.Location = new Point(_panelButtons.Width - 90, 7);

            // MainLayout（TableLayoutPanel）占据剩余空间
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(480, 620);
            this.Controls.Add(_layoutMain);
            this.Controls.Add(_panelButtons);
            this.Font = new Font("微软雅黑", 9F);
            this.Name = "CommandEditorDialog";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "编辑命令属性";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.White;
            _layoutMain.ResumeLayout(false);
            _layoutMain.PerformLayout();
            _panelButtons.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
