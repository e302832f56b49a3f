/*
 * Shows the DLLs that the manager's Inspect reports for one plugin, with each DLL's verification
 * result and the command IDs tied to it, and lets the user tick which ones are enabled. The
 * constructor builds the grid and the bottom button bar, then calls LoadInspection; Refresh calls
 * it again to rebuild every row. Rows whose DLL failed verification are forced unchecked and made
 * read-only on load, and SaveEnabled skips read-only rows. For every other row SaveEnabled passes
 * the checkbox value to SetEnabled, and its message depends on whether any call returned true.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using NorveDex.Platform.Contracts.Management;
using NorveDex.Ui.Framework;

namespace NorveDex.Platform.Management.Forms
{
    /// <summary>域 DLL 加载控制窗体（验签状态 + 启用开关）。</summary>
    public sealed class DllLoadControlForm : HostedFormBase
    {
        /// <summary>
        /// These indexes must follow the order of the Columns.Add calls below and the value order
        /// passed to Rows.Add in LoadInspection.
        /// </summary>
        private const int ColFileName = 0;
        private const int ColVerified = 1;
        private const int ColCommands = 2;
        private const int ColEnabled = 3;

        private readonly IPluginDllManager _manager;
        private readonly string _pluginId;
        private readonly DataGridView _grid;
        private readonly Button _btnRefresh;
        private readonly Button _btnSave;

        public DllLoadControlForm(IPluginDllManager manager, string pluginId)
        {
            _manager = manager ?? throw new ArgumentNullException("manager");
            // A null plugin id becomes empty, so the title and every manager call get "" instead
            // of null.
            _pluginId = pluginId ?? string.Empty;
            Text = "DLL 加载控制：" + _pluginId;
            Size = new Size(860, 480);
            MinimumSize = new Size(660, 360);
            StartPosition = FormStartPosition.CenterParent;
            Font = UiFont;

            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "DLL 文件", FillWeight = 34, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "验签", FillWeight = 22, ReadOnly = true });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "关联命令", FillWeight = 42, ReadOnly = true });
            // Only this checkbox column is editable; the other three are ReadOnly.
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "启用", FillWeight = 10 });

            _btnRefresh = new Button { Text = "刷新", Width = 96, Height = 30 };
            _btnRefresh.Click += (s, e) => LoadInspection();
            _btnSave = new Button { Text = "保存启用状态", Width = 130, Height = 30 };
            _btnSave.Click += (s, e) => SaveEnabled();

            var bar = new Panel { Dock = DockStyle.Bottom, Height = 44 };
            _btnSave.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _btnRefresh.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            bar.Controls.Add(_btnSave);
            bar.Controls.Add(_btnRefresh);
            // The buttons are placed by hand against the bar's right edge. For a bar 844 wide,
            // Save goes to x = 844 - 130 - 12 = 702 and Refresh to 702 - 96 - 8 = 598.
            bar.Resize += (s, e) =>
            {
                _btnSave.Location = new Point(bar.Width - _btnSave.Width - 12, 7);
                _btnRefresh.Location = new Point(_btnSave.Left - _btnRefresh.Width - 8, 7);
            };

            // Adding the Fill grid before the Bottom bar lets WinForms dock the bar first, so the
            // grid fills only the space above it.
            Controls.Add(_grid);
            Controls.Add(bar);
            ApplyThemeNow();
            ApplyUiFont(this);
            LoadInspection();
        }

        private void LoadInspection()
        {
            // Rows are cleared first so that a refresh replaces the list and does not append to
            // it.
            _grid.Rows.Clear();
            var result = _manager.Inspect(_pluginId);
            // When any item has errors, the title gets a suffix saying that enabling is blocked.
            Text = "DLL 加载控制：" + _pluginId + (result.HasErrors ? "（存在验签失败项，禁止启用）" : string.Empty);
            foreach (var it in result.Items)
            {
                // The value order is file name, verification text, joined command IDs and enabled
                // flag. A failed item shows its Error text, or the fallback text when Error is
                // null or empty.
                int idx = _grid.Rows.Add(it.FileName,
                    it.Verified ? "通过" : (string.IsNullOrEmpty(it.Error) ? "未通过" : it.Error),
                    string.Join(", ", it.CommandIds),
                    it.Enabled);
                var row = _grid.Rows[idx];
                if (!it.Verified)
                {
                    row.Cells[ColVerified].Style.ForeColor = Color.Firebrick;
                    // Each failed row gets its own bold Font built from the form font.
                    row.Cells[ColVerified].Style.Font = new Font(Font, FontStyle.Bold);
                    // 验签失败：强制禁用（不可勾选）。
                    row.Cells[ColEnabled].ReadOnly = true;
                    // This overrides it.Enabled, so a failed DLL is never shown as checked, even
                    // if the manager reports it enabled.
                    row.Cells[ColEnabled].Value = false;
                }
            }
            // Clears any automatic selection so that no row is highlighted after loading.
            _grid.ClearSelection();
        }

        private void SaveEnabled()
        {
            // Set only when at least one SetEnabled call returns true; it picks which message is
            // shown.
            var any = false;
            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (row.IsNewRow) continue;
                var fileName = Convert.ToString(row.Cells[ColFileName].Value);
                if (string.IsNullOrEmpty(fileName)) continue;
                if (row.Cells[ColEnabled].ReadOnly) continue; // 验签失败项不允许切启用。
                // A null or non-bool cell value counts as disabled.
                var enabled = row.Cells[ColEnabled].Value is bool && (bool)row.Cells[ColEnabled].Value;
                // SetEnabled is called for every editable row, whether or not its checkbox
                // changed.
                if (_manager.SetEnabled(_pluginId, fileName, enabled)) any = true;
            }
            MessageBox.Show(this, any ? "已保存启用状态；重启 WPS/Excel 后生效（域内 DLL 已加载不可卸载）。"
                : "没有可保存的变更。", "DLL 加载控制", MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
    }
}
