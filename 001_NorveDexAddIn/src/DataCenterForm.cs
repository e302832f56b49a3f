/*
 * Shows a borderless dialog with three jobs: it previews the exportable content of the local data
 * directory, exports it as a package into a folder the user picks, and imports a package once the
 * user confirms its manifest. The constructor wires the events and fills the preview once. The
 * click handlers choose a path and call ExportTo or ImportFrom, which let exceptions pass back to
 * the handlers; the handlers log the error and show it in a dialog. A successful import rebuilds
 * the preview so it shows the new files.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using NorveDex.Platform.Contracts.Data;
using NorveDex.Platform.State;
using NorveDex.Ui.Framework.Ui.Theme;
using Serilog;

namespace NorveDex.AddIn
{
    /// <summary>
    /// 数据导出中心：预览本机数据目录中可导出的内容，导出数据包到所选文件夹，
    /// 或在确认数据包清单后导入（导入前由 DataPackager 自动备份，失败回滚）。
    /// </summary>
    internal class DataCenterForm : Form
    {
        /// <summary>
        /// Resolved once per form instance; the preview reads this path while the export and import
        /// calls are given no directory of their own.
        /// </summary>
        private readonly string _dataRoot = DataRoot.GetDataRootPath();

        public DataCenterForm()
        {
            InitializeComponent();
            // In the designer, the constructor stops after layout, so no theme, event wiring or
            // data reads happen there.
            if (DesignHostGuard.IsDesignTime) return;
            GlobalTheme.ApplyTo(this, false);

            _header.CloseClicked += (s, e) => Close();
            _btnClose.Click += (s, e) => Close();
            _btnExport.Click += OnExportClick;
            _btnImport.Click += OnImportClick;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
            // The region is applied again on Shown and on every Resize, so the 14-pixel rounded
            // corners match the current size.
            Shown += (s, e) => UiTheme.ApplyRoundedRegion(this, 14);
            Resize += (s, e) => UiTheme.ApplyRoundedRegion(this, 14);

            RefreshPreview();
        }

        /// <summary>重新列出本机数据目录中可导出的文件、插件与 Schema 版本。</summary>
        internal void RefreshPreview()
        {
            // Export is enabled only when the preview succeeds, so the button state follows the
            // most recent preview.
            var preview = DataPackPreviewService.Preview(_dataRoot, null);
            var sb = new StringBuilder();
            sb.Append("数据目录：").Append(_dataRoot).AppendLine();
            if (preview.Error != null)
            {
                sb.AppendLine().Append(preview.Error);
                _btnExport.Enabled = false;
            }
            else
            {
                // Sizes are shown in KB with at most one decimal: 1536 bytes shows as "1.5" and
                // 2048 bytes as "2".
                sb.Append("文件（").Append(preview.FileCount).Append("，共 ")
                  .Append((preview.TotalBytes / 1024.0).ToString("0.#")).Append(" KB）：").AppendLine();
                foreach (var f in preview.Files) sb.Append("  ").Append(f).AppendLine();
                sb.Append("涉及插件：").Append(preview.Plugins.Count == 0 ? "（无）" : string.Join(", ", preview.Plugins)).AppendLine();
                sb.AppendLine("各库 Schema 版本：");
                foreach (var kv in preview.SchemaVersions) sb.Append("  ").Append(kv.Key).Append(" → ").Append(kv.Value).AppendLine();
                _btnExport.Enabled = true;
            }
            _txtPreview.Text = sb.ToString();
        }

        /// <summary>导出全部可导出数据到 folder，返回生成的数据包路径。</summary>
        internal string ExportTo(string folder)
        {
            // Exceptions are not caught here, so on failure the status label keeps its old text
            // and the caller reports the error.
            var path = new DataPackager().Export(null, folder);
            Log.Information("[DataCenter] 数据包已导出: {Path}", path);
            _lblStatus.Text = "已导出：" + path;
            return path;
        }

        /// <summary>预检数据包并在用户确认清单后导入；返回是否已导入。</summary>
        internal bool ImportFrom(string zipPath)
        {
            // The package is checked before anything is shown or written; an unreadable package
            // ends the import with an error dialog and no data change.
            var pre = DataPackPreview.Read(zipPath);
            if (pre.Error != null)
            {
                UiDialog.Error(this, "无法导入", pre.Error);
                return false;
            }
            if (!UiDialog.Confirm(this, "确认导入数据包",
                DataPackPreview.FormatManifest(pre),
                footer: "导入会覆盖同名数据文件；导入前自动备份当前数据。",
                okText: "导 入"))
                return false;

            // If Import throws, the status label and preview are left unchanged and the exception
            // reaches OnImportClick.
            var result = new DataPackager().Import(zipPath);
            Log.Information("[DataCenter] 数据包已导入: {Zip} → {Result}", zipPath, result);
            _lblStatus.Text = "已导入：" + zipPath;
            // The preview is rebuilt so it lists the files that were just imported.
            RefreshPreview();
            return true;
        }

        private void OnExportClick(object sender, EventArgs e)
        {
            using (var dlg = new FolderBrowserDialog { Description = "选择数据包保存位置" })
            {
                // Cancelling the folder picker returns without any message.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    var path = ExportTo(dlg.SelectedPath);
                    UiDialog.Success(this, "导出完成", "数据包已导出。",
                        rows: new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("文件", path) });
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "[DataCenter] 导出失败");
                    UiDialog.Error(this, "导出失败", ex.Message);
                }
            }
        }

        private void OnImportClick(object sender, EventArgs e)
        {
            using (var dlg = new OpenFileDialog { Filter = "数据包 (*.zip)|*.zip", Title = "选择要导入的数据包" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // A false result means the package failed its check (already reported) or the
                    // user declined, so no success dialog is shown.
                    if (ImportFrom(dlg.FileName))
                        UiDialog.Success(this, "导入完成", "数据包已导入，重启 WPS/Excel 后插件读取新数据。");
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "[DataCenter] 导入失败");
                    UiDialog.Error(this, "导入失败", ex.Message);
                }
            }
        }

        /// <summary>
        /// Controls use absolute positions in a 560×460 client area below the 84-pixel header
        /// docked at the top. Export is the only solid button; Import and Close use the ghost
        /// style.
        /// </summary>
        private void InitializeComponent()
        {
            _header = new GradientHeader();
            _txtPreview = new TextBox();
            _lblStatus = new Label();
            _btnExport = new AccentButton();
            _btnImport = new AccentButton();
            _btnClose = new AccentButton();
            SuspendLayout();

            _header.Dock = DockStyle.Top;
            _header.Height = 84;
            _header.IconChar = "⇅";
            _header.Title = "数据导出中心";
            _header.Subtitle = "本机数据预览 · 导出 · 导入";

            _txtPreview.Location = new Point(24, 100);
            _txtPreview.Size = new Size(512, 264);
            _txtPreview.Multiline = true;
            _txtPreview.ReadOnly = true;
            _txtPreview.ScrollBars = ScrollBars.Vertical;
            _txtPreview.BorderStyle = BorderStyle.FixedSingle;
            _txtPreview.BackColor = Color.White;
            _txtPreview.Font = new Font("微软雅黑", 9f);

            _lblStatus.Location = new Point(24, 370);
            _lblStatus.Size = new Size(512, 22);
            _lblStatus.ForeColor = Color.FromArgb(156, 163, 175);
            _lblStatus.AutoEllipsis = true;
            _lblStatus.Text = "导出文件名含时间戳；导入前会先校验数据包清单。";

            _btnExport.Location = new Point(24, 404);
            _btnExport.Size = new Size(140, 36);
            _btnExport.Text = "导出数据包…";

            _btnImport.Ghost = true;
            _btnImport.Location = new Point(176, 404);
            _btnImport.Size = new Size(140, 36);
            _btnImport.Text = "导入数据包…";

            _btnClose.Ghost = true;
            _btnClose.Location = new Point(436, 404);
            _btnClose.Size = new Size(100, 36);
            _btnClose.Text = "关 闭";

            AutoScaleDimensions = new SizeF(6F, 12F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.FromArgb(249, 250, 251);
            ClientSize = new Size(560, 460);
            Controls.Add(_btnClose);
            Controls.Add(_btnImport);
            Controls.Add(_btnExport);
            Controls.Add(_lblStatus);
            Controls.Add(_txtPreview);
            Controls.Add(_header);
            DoubleBuffered = true;
            Font = new Font("微软雅黑", 9f);
            FormBorderStyle = FormBorderStyle.None;
            KeyPreview = true;
            Name = "DataCenterForm";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "数据导出中心";
            ResumeLayout(false);
        }

        private GradientHeader _header;
        private TextBox _txtPreview;
        private Label _lblStatus;
        private AccentButton _btnExport;
        private AccentButton _btnImport;
        private AccentButton _btnClose;
    }
}
