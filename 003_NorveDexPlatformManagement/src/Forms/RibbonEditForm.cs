/*
 * Lists every command in the plugin's commands.json, with its child commands indented under it,
 * next to its ribbon override fields, and lets the user edit one command's override in the panel
 * below the grid. Selecting a row fills the editors from the matching catalog entry. Apply checks
 * the split/menu rule, builds a RibbonOverride from the editors, saves it through the manager,
 * asks for a ribbon rebuild only if the save succeeded, and reloads the grid. Reset, export and
 * import also go through the manager, and reset and import also request a rebuild. The catalog
 * field is replaced on each load and is what FindCommand searches; each row's Tag carries the
 * command's plain id.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using NorveDex.HostAbstraction.Commands;
using NorveDex.Platform.Contracts.Management;
using NorveDex.Ui.Framework;

namespace NorveDex.Platform.Management.Forms
{
    /// <summary>Ribbon 编排窗体（用户级覆盖优先；结构性变化重启生效）。</summary>
    public sealed class RibbonEditForm : HostedFormBase
    {
        /// <summary>
        /// These indexes follow the order of the Columns.Add calls and the value order in
        /// AddCommandRow.
        /// </summary>
        private const int ColId = 0;
        private const int ColName = 1;
        private const int ColGroup = 2;
        private const int ColLabel = 3;
        private const int ColSize = 4;
        private const int ColOrder = 5;
        private const int ColSplit = 6;
        private const int ColIcon = 7;
        private const int ColTooltip = 8;
        private const int ColVisible = 9;
        private const int ColEnabled = 10;

        private readonly IPluginDllManager _manager;
        private readonly string _pluginId;
        private readonly string _commandsJsonPath;
        private readonly DataGridView _grid;
        private readonly TextBox _editGroup;
        private readonly TextBox _editLabel;
        private readonly ComboBox _editSize;
        private readonly NumericUpDown _editOrder;
        private readonly CheckBox _editSplit;
        private readonly TextBox _editMenu;
        private readonly TextBox _editIcon;
        private readonly TextBox _editTooltip;
        private readonly ComboBox _editVisible;
        private readonly ComboBox _editEnabled;
        private readonly Button _btnRefresh;
        private readonly Button _btnApply;
        private readonly Button _btnReset;
        private readonly Button _btnExport;
        private readonly Button _btnImport;

        /// <summary>
        /// Set from commands.json by each LoadCommands call. FindCommand and
        /// FillEditorFromSelection read it, so its entries can be older than the file after a save
        /// until the next reload.
        /// </summary>
        private CommandCatalog _catalog;

        public RibbonEditForm(IPluginDllManager manager, string pluginId, string commandsJsonPath)
        {
            _manager = manager ?? throw new ArgumentNullException("manager");
            _pluginId = pluginId ?? string.Empty;
            _commandsJsonPath = commandsJsonPath ?? string.Empty;
            Text = "Ribbon 编排：" + _pluginId;
            Size = new Size(900, 560);
            MinimumSize = new Size(700, 400);
            StartPosition = FormStartPosition.CenterParent;
            Font = UiFont;

            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                RowHeadersVisible = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "命令 ID", FillWeight = 20 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "名称", FillWeight = 20 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "分组", FillWeight = 16 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "文案覆盖", FillWeight = 14 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "尺寸", FillWeight = 8 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "排序", FillWeight = 6 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "拆分", FillWeight = 6 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "图标", FillWeight = 12 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "提示", FillWeight = 12 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "可见", FillWeight = 7 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "启用", FillWeight = 7 });
            // Selecting a row copies that command's override into the editors.
            _grid.SelectionChanged += (s, e) => FillEditorFromSelection();

            _editSize = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            // Index 0 means no size override and is saved as null. Indexes 1 to 3 are saved as the
            // literal item text.
            _editSize.Items.AddRange(new object[] { "默认（大按钮）", "large", "small", "normal" });
            _editSize.SelectedIndex = 0;
            // -1 means no order override and is saved as null. Any value from 0 to 1000 is saved
            // as is.
            _editOrder = new NumericUpDown { Minimum = -1, Maximum = 1000, Value = -1 };
            _editGroup = new TextBox();
            _editLabel = new TextBox();
            _editSplit = new CheckBox { Text = "split 下拉", AutoSize = true };
            _editMenu = new TextBox();
            _editIcon = new TextBox();
            _editTooltip = new TextBox();
            _editVisible = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            // These are three-state choices: 0 saves null, meaning use the default, 1 saves false
            // and 2 saves true. The Enabled box below uses the same mapping.
            _editVisible.Items.AddRange(new object[] { "默认", "否（隐藏）", "是（显示）" });
            _editVisible.SelectedIndex = 0;
            _editEnabled = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            _editEnabled.Items.AddRange(new object[] { "默认", "否（禁用）", "是（启用）" });
            _editEnabled.SelectedIndex = 0;

            _btnRefresh = new Button { Text = "刷新列表", Width = 96, Height = 28 };
            _btnRefresh.Click += (s, e) => LoadCommands();
            _btnApply = new Button { Text = "应用并刷新 Ribbon", Width = 150, Height = 28 };
            _btnApply.Click += (s, e) => ApplyOverride();
            _btnReset = new Button { Text = "恢复默认", Width = 100, Height = 28 };
            _btnReset.Click += (s, e) => ResetToDefault();
            _btnExport = new Button { Text = "导出配置", Width = 100, Height = 28 };
            _btnExport.Click += (s, e) => ExportConfiguration();
            _btnImport = new Button { Text = "导入配置", Width = 100, Height = 28 };
            _btnImport.Click += (s, e) => ImportConfiguration();

            // The editor panel uses fixed pixel positions inside its 160-pixel height.
            var editor = new Panel { Dock = DockStyle.Bottom, Height = 160 };
            AddLabel(editor, "分组", 12, 10);
            _editGroup.SetBounds(58, 8, 150, 24);
            AddLabel(editor, "文案", 230, 10);
            _editLabel.SetBounds(274, 8, 150, 24);
            AddLabel(editor, "尺寸", 446, 10);
            _editSize.SetBounds(486, 7, 110, 24);
            AddLabel(editor, "排序(-1=默认)", 618, 10);
            _editOrder.SetBounds(716, 7, 70, 24);
            _editSplit.SetBounds(806, 10, 100, 22);
            AddLabel(editor, "下拉菜单（命令 ID，逗号分隔）", 12, 44);
            _editMenu.SetBounds(196, 40, 500, 24);
            AddLabel(editor, "图标覆盖", 12, 80);
            _editIcon.SetBounds(76, 78, 130, 24);
            AddLabel(editor, "提示文本", 230, 80);
            _editTooltip.SetBounds(296, 78, 150, 24);
            AddLabel(editor, "可见", 470, 80);
            _editVisible.SetBounds(506, 77, 110, 24);
            AddLabel(editor, "启用", 640, 80);
            _editEnabled.SetBounds(676, 77, 110, 24);
            _btnRefresh.SetBounds(12, 118, 96, 28);
            _btnApply.SetBounds(120, 118, 150, 28);
            _btnReset.SetBounds(282, 118, 100, 28);
            _btnExport.SetBounds(396, 118, 100, 28);
            _btnImport.SetBounds(506, 118, 100, 28);
            editor.Controls.AddRange(new Control[]
            {
                _editGroup, _editLabel, _editSize, _editOrder, _editSplit, _editMenu,
                _editIcon, _editTooltip, _editVisible, _editEnabled,
                _btnRefresh, _btnApply, _btnReset, _btnExport, _btnImport
            });

            // The grid is added before the Bottom panel so the panel docks first and the Fill grid
            // takes the space left above it.
            Controls.Add(_grid);
            Controls.Add(editor);
            ApplyThemeNow();
            ApplyUiFont(this);
            LoadCommands();
        }

        /// <summary>
        /// The labels are not kept in fields; they are added straight to the panel, so the AddRange
        /// list below leaves them out.
        /// </summary>
        private static void AddLabel(Control parent, string text, int x, int y)
        {
            parent.Controls.Add(new Label { Text = text, AutoSize = true, Location = new Point(x, y) });
        }

        private void LoadCommands()
        {
            _grid.Rows.Clear();
            // The catalog is assigned before any row is added, so a SelectionChanged raised while
            // rows are being added finds the new catalog in FindCommand.
            _catalog = CommandCatalog.Load(_commandsJsonPath);
            foreach (var c in _catalog.Commands)
            {
                if (c == null) continue;
                // Each top-level command is followed by its direct children, flattened into the
                // same list; null entries are skipped.
                AddCommandRow(c, false);
                if (c.Children != null)
                {
                    foreach (var child in c.Children)
                    {
                        if (child == null) continue;
                        AddCommandRow(child, true);
                    }
                }
            }
            _grid.ClearSelection();
        }

        private void AddCommandRow(CommandItem c, bool isChild)
        {
            var ov = c.RibbonOverride;
            // The group shown is the override's group, else the command's Category, else "其他". For
            // example, with no override and an empty Category, "其他" is shown.
            var group = ov != null && !string.IsNullOrEmpty(ov.Group) ? ov.Group
                : (string.IsNullOrEmpty(c.Category) ? "其他" : c.Category);
            var idx = _grid.Rows.Add(
                (isChild ? "  └ " : string.Empty) + c.Id,
                c.Name ?? string.Empty,
                group,
                ov != null ? ov.Label : string.Empty,
                ov != null ? ov.Size : string.Empty,
                ov != null && ov.Order.HasValue ? ov.Order.Value.ToString() : string.Empty,
                ov != null && ov.Split ? "是" : string.Empty,
                ov != null ? ov.Icon : string.Empty,
                ov != null ? ov.Tooltip : string.Empty,
                ov != null && ov.Visible.HasValue ? (ov.Visible.Value ? "是" : "否") : string.Empty,
                ov != null && ov.Enabled.HasValue ? (ov.Enabled.Value ? "是" : "否") : string.Empty);
            // FillEditorFromSelection and ApplyOverride read the id from this Tag, not from the
            // visible cell.
            _grid.Rows[idx].Tag = c.Id;
        }

        private void FillEditorFromSelection()
        {
            if (_grid.SelectedRows.Count == 0) return;
            var id = Convert.ToString(_grid.SelectedRows[0].Tag);
            if (string.IsNullOrEmpty(id)) return;
            var item = FindCommand(id);
            var ov = item != null ? item.RibbonOverride : null;
            // With no override group, the editor shows the Category. Applying without editing this
            // box then saves that category as an explicit Group.
            _editGroup.Text = ov != null && !string.IsNullOrEmpty(ov.Group) ? ov.Group
                : (item != null && !string.IsNullOrEmpty(item.Category) ? item.Category : string.Empty);
            _editLabel.Text = ov != null ? ov.Label : string.Empty;
            // Size text maps to "small" → 2 and "normal" → 3, ignoring case. Any other non-empty
            // value, such as "Large" or an unknown word, selects 1 ("large").
            _editSize.SelectedIndex = ov == null || string.IsNullOrEmpty(ov.Size) ? 0
                : (ov.Size.Equals("small", StringComparison.OrdinalIgnoreCase) ? 2
                : (ov.Size.Equals("normal", StringComparison.OrdinalIgnoreCase) ? 3 : 1));
            _editOrder.Value = ov != null && ov.Order.HasValue ? ov.Order.Value : -1;
            _editSplit.Checked = ov != null && ov.Split;
            // The menu ids are joined with "," here, and ParseMenuIds splits them back when the
            // user applies.
            _editMenu.Text = ov != null && ov.Menu != null ? string.Join(",", ov.Menu) : string.Empty;
            _editIcon.Text = ov != null ? ov.Icon : string.Empty;
            _editTooltip.Text = ov != null ? ov.Tooltip : string.Empty;
            _editVisible.SelectedIndex = ov == null || !ov.Visible.HasValue ? 0 : (ov.Visible.Value ? 2 : 1);
            _editEnabled.SelectedIndex = ov == null || !ov.Enabled.HasValue ? 0 : (ov.Enabled.Value ? 2 : 1);
        }

        /// <summary>
        /// Searches only top-level commands and their direct children, comparing ids without regard
        /// to case. It returns the first match, or null when none matches.
        /// </summary>
        private CommandItem FindCommand(string id)
        {
            foreach (var c in _catalog.Commands)
            {
                if (c == null) continue;
                if (string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase)) return c;
                if (c.Children != null)
                    foreach (var child in c.Children)
                        if (child != null && string.Equals(child.Id, id, StringComparison.OrdinalIgnoreCase)) return child;
            }
            return null;
        }

        private void ApplyOverride()
        {
            if (_grid.SelectedRows.Count == 0)
            {
                MessageBox.Show(this, "请先在上方选择一条命令。", "Ribbon 编排", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var id = Convert.ToString(_grid.SelectedRows[0].Tag);
            if (string.IsNullOrEmpty(id)) return;

            // The menu text is parsed before the split check below, so text made only of
            // separators counts as no menu items.
            var menuIds = ParseMenuIds(_editMenu.Text);
            var item = FindCommand(id);
            // Built-in children count as menu items, so split can be saved with an empty menu box
            // when the command already has children.
            var hasBuiltInChildren = item != null && item.Children != null && item.Children.Length > 0;
            // split 防呆：勾选下拉却没有下拉项 → 阻止保存。
            if (_editSplit.Checked && menuIds.Length == 0 && !hasBuiltInChildren)
            {
                MessageBox.Show(this,
                    "已勾选「split 下拉」但没有下拉项：请在「下拉菜单」填入子命令 ID（逗号分隔），\n或取消勾选后再保存。",
                    "Ribbon 编排", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Group, Label, Icon and Tooltip are saved as trimmed strings, which may be empty but
            // are not null. Only Size, Order, Menu, Visible and Enabled use null to mean "use the
            // default".
            var ov = new RibbonOverride
            {
                Group = _editGroup.Text.Trim(),
                Label = _editLabel.Text.Trim(),
                Size = _editSize.SelectedIndex <= 0 ? null : _editSize.SelectedItem.ToString(),
                Order = _editOrder.Value < 0 ? (int?)null : (int)_editOrder.Value,
                Split = _editSplit.Checked,
                Menu = _editSplit.Checked && menuIds.Length > 0 ? menuIds : null,
                Icon = _editIcon.Text.Trim(),
                Tooltip = _editTooltip.Text.Trim(),
                Visible = _editVisible.SelectedIndex == 0 ? (bool?)null : _editVisible.SelectedIndex == 2,
                Enabled = _editEnabled.SelectedIndex == 0 ? (bool?)null : _editEnabled.SelectedIndex == 2
            };
            var ok = _manager.SaveRibbonOverride(_pluginId, id, ov);
            // The rebuild runs only after a successful save, because && skips it when ok is false.
            var rebuildOk = ok && _manager.RebuildRibbon(_pluginId);
            // The list is reloaded after every attempt so the grid shows what is now in
            // commands.json.
            LoadCommands();
            MessageBox.Show(this, ok
                ? (rebuildOk
                    ? "已保存并重建编排，已请求宿主刷新功能区。\n\n说明：功能区结构在宿主启动时固定，组 / 顺序 / 大小等结构性变化\n通常在重启 WPS/Excel 后按新编排显示（宿主若支持热刷新则即时生效）。"
                    : "已保存；Ribbon 重建失败，保留原编排（下次启动恢复）。")
                : "保存失败，已回滚 .bak（请检查 commands.json 是否可写）。",
                "Ribbon 编排", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        private void ResetToDefault()
        {
            var answer = MessageBox.Show(this,
                "将删除用户级「启用/禁用」与「Ribbon 编排覆盖」，恢复为设备级默认配置。\n删除前自动备份，且本次操作写入变更审计。确定继续？",
                "恢复默认", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            // Only OK goes on; Cancel or closing the dialog leaves everything unchanged.
            if (answer != DialogResult.OK) return;
            // The same save, then rebuild, then reload order as ApplyOverride, with a reset of the
            // user-level settings in place of a single-command save.
            var ok = _manager.ResetToDefault(_pluginId);
            var rebuildOk = ok && _manager.RebuildRibbon(_pluginId);
            LoadCommands();
            MessageBox.Show(this, ok
                ? (rebuildOk
                    ? "已恢复默认配置并重建编排，已请求宿主刷新功能区。"
                    : "已恢复默认配置；Ribbon 重建失败，保留原编排（下次启动恢复）。")
                : "恢复默认失败（请检查插件目录是否可写）。",
                "恢复默认", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        private void ExportConfiguration()
        {
            using (var dlg = new SaveFileDialog
            {
                Title = "导出用户级配置包",
                Filter = "JSON 配置包 (*.json)|*.json|所有文件 (*.*)|*.*",
                FileName = _pluginId + ".user.config.json",
                AddExtension = true,
                DefaultExt = "json",
                OverwritePrompt = true
            })
            {
                // Cancelling the dialog returns without calling the manager.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                var ok = _manager.ExportConfiguration(_pluginId, dlg.FileName);
                MessageBox.Show(this, ok ? "已导出用户级配置包：\n" + dlg.FileName
                    : "导出失败（已回滚；请检查目标路径是否可写）。",
                    "导出配置", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
        }

        private void ImportConfiguration()
        {
            using (var dlg = new OpenFileDialog
            {
                Title = "导入用户级配置包",
                Filter = "JSON 配置包 (*.json)|*.json|所有文件 (*.*)|*.*",
                CheckFileExists = true,
                Multiselect = false
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                var ok = _manager.ImportConfiguration(_pluginId, dlg.FileName);
                // Unlike Apply and Reset, the grid reloads only when the import succeeded, and it
                // reloads before the rebuild is requested.
                if (ok) LoadCommands();
                var rebuildOk = ok && _manager.RebuildRibbon(_pluginId);
                MessageBox.Show(this, ok
                    ? (rebuildOk
                        ? "已导入配置包并重建编排，已请求宿主刷新功能区。"
                        : "已导入配置包；Ribbon 重建失败，保留原编排（下次启动恢复）。")
                    : "导入失败：配置包校验未通过或落盘失败，未改动任何文件。",
                    "导入配置", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Splits on ASCII and full-width commas and semicolons, and on spaces, tabs and line
        /// breaks. Empty tokens are dropped, and later duplicates that differ only in case are
        /// removed, keeping the first spelling and the input order. For example, "a, B；b,,c" gives
        /// ["a", "B", "c"].
        /// </summary>
        private static string[] ParseMenuIds(string text)
        {
            // Empty or blank text gives an empty array, which the split check in ApplyOverride
            // treats as no menu items.
            if (string.IsNullOrWhiteSpace(text)) return new string[0];
            var tokens = text.Split(new[] { ',', '，', ';', '；', ' ', '\t', '\r', '\n' },
                StringSplitOptions.RemoveEmptyEntries);
            var list = new List<string>();
            foreach (var token in tokens)
            {
                var id = token.Trim();
                if (id.Length == 0) continue;
                var dup = false;
                // A linear scan over the ids kept so far; each new id is compared with all of
                // them.
                foreach (var e in list)
                {
                    if (string.Equals(e, id, StringComparison.OrdinalIgnoreCase)) { dup = true; break; }
                }
                if (!dup) list.Add(id);
            }
            return list.ToArray();
        }
    }
}
