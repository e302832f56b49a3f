/*
 * Loads the command lists of registered plugins into memory, shows them in a plugin → category →
 * command tree, and writes every edited list back to its plugin's commands.json when the user
 * saves. Three dictionaries keyed by plugin Id (commands, file paths, display names) are filled
 * together by ScanPlugins and are the only data the tree, the move dialog, the ribbon preview and
 * saving read from. Each edit (move, add, delete, status toggle, property edit) changes those
 * in-memory lists or the CommandItem objects in them, sets the unsaved flag and rebuilds the tree
 * from scratch. The constructor builds and wires the controls, and OnLoad then scans and
 * populates, so no data exists until the form is loaded. Closing or reloading with the unsaved
 * flag set asks for confirmation first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using NorveDex.HostAbstraction.Commands;
using NorveDex.Platform.Contracts;

namespace NorveDex.AddIn
{
    /// <summary>
    /// 插件管理器 WinForm 弹窗：分树、属性编辑、保存并刷新。
    /// </summary>
    public class PluginManagerForm : Form
    {
        /// <summary>
        /// Horizontal split between the tree on the left and the preview/property area on the
        /// right.
        /// </summary>
        private SplitContainer _splitMain;
        /// <summary>
        /// Vertical stack on the right: ribbon preview on top, property grid below; its top panel
        /// is set to 120 pixels in OnLoad.
        /// </summary>
        private SplitContainer _splitRight;
        /// <summary>
        /// Shows checkboxes, and its nodes always sit at three levels: plugin node with a plugin Id
        /// string as Tag, category node with a "category:" + name Tag, and command node with the
        /// CommandItem as Tag.
        /// </summary>
        private TreeView _treePlugins;
        private Panel _panelRight;
        /// <summary>
        /// Edits the selected CommandItem directly, so changes made here reach the in-memory list
        /// without any copy step.
        /// </summary>
        private PropertyGrid _propGrid;
        private RibbonPreviewPanel _ribbonPreview;
        private Panel _panelToolbar;
        /// <summary>
        /// Doubles as its own placeholder: while it shows SearchPlaceholder in gray, the filter
        /// treats it as empty.
        /// </summary>
        private TextBox _txtSearch;
        private AccentButton _btnEdit;
        private AccentButton _btnMove;
        private AccentButton _btnToggleStatus;
        private AccentButton _btnAdd;
        private AccentButton _btnDelete;
        private AccentButton _btnSave;
        private AccentButton _btnRefresh;
        private System.Windows.Forms.Label _lblStatus;
        private System.ComponentModel.IContainer components;
        private static readonly Serilog.ILogger _log = Serilog.Log.ForContext<PluginManagerForm>();

        /// <summary>
        /// Set by every in-memory change and cleared by a completed save or a reload; closing and
        /// reloading ask for confirmation while it is true.
        /// </summary>
        private bool _hasUnsavedChanges;
        /// <summary>
        /// Refers to an object inside one of the _pluginCommands lists, not a copy, so toggling or
        /// editing it changes the list entry itself.
        /// </summary>
        private CommandItem _selectedCommand;
        /// <summary>
        /// Plugin Id of the selected node: the grandparent's Tag for a command node, or the node's
        /// own Tag for a plugin node.
        /// </summary>
        private string _selectedPluginId;
        /// <summary>插件节点的粗体字，各次重建树共用，窗体释放时释放。</summary>
        private Font _pluginNodeFont;

        /// <summary>PluginId → 命令列表（内存中编辑）。</summary>
        private readonly Dictionary<string, List<CommandItem>> _pluginCommands = new Dictionary<string, List<CommandItem>>();
        /// <summary>PluginId → commands.json 绝对路径。</summary>
        private readonly Dictionary<string, string> _pluginJsonPaths = new Dictionary<string, string>();
        /// <summary>PluginId → 显示名称。</summary>
        private readonly Dictionary<string, string> _pluginDisplayNames = new Dictionary<string, string>();

        /// <summary>
        /// Stops after InitializeComponent at design time, so the Visual Studio designer only
        /// creates the controls and never reaches theming, resources or the plugin registry.
        /// </summary>
        public PluginManagerForm()
        {
            // Must run first: BuildToolbar and WireEvents dereference the controls it creates.
            InitializeComponent();

            // WinForms 设计器加载本类时无 ModuleBuilder：仅 components/Dispose 与当前几何可经 InitializeComponent，
            // 不得再调 BuildToolbar/WireEvents/样式/GlobalTheme/插件扫描/ResourceHelper（否则设计器白屏）。
            if (DesignHostGuard.IsDesignTime)
            {
                return;
            }

            BuildToolbar();
            WireEvents();
            // 应用全局主题
            NorveDex.Ui.Framework.Ui.Theme.GlobalTheme.ApplyTo(this, false);

            try
            {
                var icon = ResourceHelper.GetResourceIcon("settings.ico");
                // The icon is applied only when the resource lookup returns one; a missing or
                // failing icon leaves the default and is only logged.
                if (icon != null) { this.Icon = icon; this.ShowIcon = true; }
            }
            catch (Exception ex) { _log.Warning(ex, "加载窗体标题栏图标失败"); }
        }

        /// <summary>
        /// Scans before populating because PopulateTree reads only the dictionaries that
        /// ScanPlugins fills; any exception from either, including directory access errors, is
        /// logged and shown instead of crashing the host.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            try
            {
                // WinForms Designer 构造阶段回写 Location/Size 可能让 SplitContainer.Height 暂时为 0；
                // 运行时窗口已按正常高度创建，只在初始 Height>0 时才校正 Panel1。
                if (_splitRight != null && _splitRight.Height > 200)
                {
                    // The height check leaves the splitter alone when the container has not yet
                    // been laid out at a real size, so the distance is not applied to a
                    // zero-height or tiny panel.
                    _splitRight.SplitterDistance = 120;
                }
                ScanPlugins();
                PopulateTree();
                UpdateStatus("就绪");
            }
            catch (Exception ex)
            {
                _log.Error(ex, "PluginManagerForm.OnLoad 失败");
                UiDialog.Error(this, "错误", "加载插件数据失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Cancelling the close event keeps the form open; base.OnFormClosing runs only when there
        /// is nothing to lose or the user confirms.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (_hasUnsavedChanges)
            {
                if (!UiDialog.Confirm(this, "确认", "有未保存的更改，确定要关闭吗？", null, null, "确 定", "取 消"))
                {
                    e.Cancel = true;
                    return;
                }
            }
            base.OnFormClosing(e);
        }

        // ------------------------------------------------------------------
        // 数据加载
        // ------------------------------------------------------------------

        /// <summary>扫描所有已加载插件，读取各插件 commands.json 中的命令。</summary>
        private void ScanPlugins()
        {
            // All three dictionaries are cleared together so a reload never mixes entries from an
            // earlier scan.
            _pluginCommands.Clear();
            _pluginJsonPaths.Clear();
            _pluginDisplayNames.Clear();

            // If two groups report the same PluginId, the later one's label, path and command list
            // replace the earlier ones.
            var groups = PluginRibbonRegistry.GetGroups();
            foreach (var g in groups)
            {
                var pid = g.PluginId;
                var label = g.GroupLabel ?? pid;
                var jsonPath = FindCommandsJson(pid);
                // A plugin without a findable commands.json is left out of all three dictionaries,
                // so it never appears in the tree, the move targets or the save loop.
                if (jsonPath == null || !File.Exists(jsonPath))
                {
                    _log.Debug("插件 {PluginId} 无 commands.json，跳过", pid);
                    continue;
                }
                _pluginDisplayNames[pid] = label;
                _pluginJsonPaths[pid] = jsonPath;

                try
                {
                    // A null catalog or null Commands becomes an empty list, and ToList gives the
                    // form its own mutable list that moves, adds and deletes can change.
                    IReadOnlyList<CommandItem> commands = CommandCatalog.Load(jsonPath)?.Commands ?? new List<CommandItem>();
                    _pluginCommands[pid] = commands.ToList();
                    _log.Information("加载插件 {PluginId} 命令 {Count} 条", pid, commands.Count);
                }
                catch (Exception ex)
                {
                    _log.Warning(ex, "加载插件 {PluginId} commands.json 失败", pid);
                    // A file that fails to parse still keeps its path and an empty list, so the
                    // plugin shows in the tree with zero commands.
                    _pluginCommands[pid] = new List<CommandItem>();
                }
            }

            _log.Information("插件扫描完成：{Count} 个插件有 commands.json", _pluginCommands.Count);
        }

        /// <summary>按插件 Id 查找 commands.json：程序目录、Plugins 子目录、AppData 插件目录。</summary>
        private static string FindCommandsJson(string pluginId)
        {
            // Three locations are tried in order and the first existing file wins: NorveDex.*
            // folders beside the program, NorveDex.* folders under Plugins, then the per-user
            // AppData folder named by the Id itself.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;

            // A folder matches only if it has config/commands.json and its name converts through
            // InferPluginId to the requested Id, compared without regard to case.
            foreach (string dir in Directory.GetDirectories(baseDir, "NorveDex.*", SearchOption.TopDirectoryOnly))
            {
                string candidate = Path.Combine(dir, "config", "commands.json");
                if (File.Exists(candidate)
                    && string.Equals(InferPluginId(Path.GetFileName(dir)), pluginId, StringComparison.OrdinalIgnoreCase))
                    return candidate;
            }

            string pluginsDir = Path.Combine(baseDir, "Plugins");
            if (Directory.Exists(pluginsDir))
            {
                foreach (string dir in Directory.GetDirectories(pluginsDir, "NorveDex.*", SearchOption.TopDirectoryOnly))
                {
                    string candidate = Path.Combine(dir, "config", "commands.json");
                    if (File.Exists(candidate)
                        && string.Equals(InferPluginId(Path.GetFileName(dir)), pluginId, StringComparison.OrdinalIgnoreCase))
                        return candidate;
                }
            }

            string appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NorveDex", "Plugins");
            if (Directory.Exists(appDataDir))
            {
                // Unlike the two folder scans, this location is addressed by the plugin Id
                // directly, with no name conversion.
                string candidate = Path.Combine(appDataDir, pluginId, "config", "commands.json");
                if (File.Exists(candidate))
                    return candidate;
            }

            return null;
        }

        /// <summary>由目录名推导插件 Id：去掉前缀，驼峰转小写连字符。</summary>
        private static string InferPluginId(string dirName)
        {
            // Example: "NorveDex.DataTools" drops the prefix to "DataTools", then each capital
            // after the first character gets a hyphen and everything is lowercased, giving
            // "data-tools"; runs of capitals split per letter, so "AIChat" becomes "a-i-chat".
            string name = dirName.StartsWith("NorveDex.", StringComparison.OrdinalIgnoreCase)
                ? dirName.Substring("NorveDex.".Length) : dirName;
            var sb = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                char ch = name[i];
                if (i > 0 && char.IsUpper(ch))
                    sb.Append('-');
                sb.Append(char.ToLower(ch));
            }
            return sb.ToString();
        }

        /// <summary>
        /// "game" counts as free without any file check; otherwise the plugin counts as free when
        /// its plugin.manifest.json under the add-in's Plugins folder contains both the quoted text
        /// "free" and the text "true" anywhere, and a missing file or any read error counts as not
        /// free.
        /// </summary>
        private static bool IsFreePlugin(string pluginId)
        {
            if (string.Equals(pluginId, "game", StringComparison.OrdinalIgnoreCase)) return true;

            try
            {
                var addinDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (addinDir != null)
                {
                    var manifestPath = Path.Combine(addinDir, "Plugins", pluginId, "plugin.manifest.json");
                    if (File.Exists(manifestPath))
                    {
                        var json = File.ReadAllText(manifestPath);
                        if (json.IndexOf("\"free\"", StringComparison.OrdinalIgnoreCase) >= 0
                            && json.IndexOf("true", StringComparison.OrdinalIgnoreCase) >= 0)
                            return true;
                    }
                }
            }
            catch { }

            return false;
        }

        // ------------------------------------------------------------------
        // 树构建
        // ------------------------------------------------------------------

        private void PopulateTree()
        {
            // BeginUpdate/EndUpdate suspend repainting while all nodes are replaced; recreating
            // every node also drops the current selection and all checkbox states.
            _treePlugins.BeginUpdate();
            _treePlugins.Nodes.Clear();

            // Plugins are ordered by Id, so the tree order does not depend on dictionary insertion
            // order.
            foreach (KeyValuePair<string, List<CommandItem>> kv in _pluginCommands.OrderBy(kv => kv.Key))
            {
                string pluginId = kv.Key;
                var commands = kv.Value;
                if (!_pluginDisplayNames.TryGetValue(pluginId, out string displayName))
                {
                    displayName = pluginId;
                }

                // IsFreePlugin reads the manifest from disk, so every tree rebuild reads it again
                // for each plugin.
                string tag = IsFreePlugin(pluginId) ? "  [免费]" : "";
                // The node text shows the display name, the Id, an optional free marker and the
                // command count, e.g. "Tools (tools)  [3 条]"; the bold font is created once on
                // first use and shared by later rebuilds.
                var pluginNode = new TreeNode($"{displayName} ({pluginId}){tag}  [{commands.Count} 条]")
                {
                    Tag = pluginId,
                    NodeFont = _pluginNodeFont ?? (_pluginNodeFont = new Font(_treePlugins.Font, FontStyle.Bold))
                };

                // Commands with a null or empty Category are grouped under the "未分类" label, and
                // categories are sorted by name.
                var catGroups = commands
                    .GroupBy(c => string.IsNullOrEmpty(c.Category) ? "未分类" : c.Category)
                    .OrderBy(g => g.Key);

                foreach (var catGroup in catGroups)
                {
                    string catName = catGroup.Key;
                    var catNode = new TreeNode($"{catName} ({catGroup.Count()})")
                    {
                        Tag = "category:" + catName,
                    };

                    foreach (var cmd in catGroup.OrderBy(c => c.Name))
                    {
                        var cmdNode = new TreeNode(cmd.Name)
                        {
                            Tag = cmd,
                            ForeColor = string.Equals(cmd.Status, "disabled", StringComparison.OrdinalIgnoreCase)
                                ? Color.Gray : Color.Black
                        };
                        if (!string.IsNullOrEmpty(cmd.Icon))
                            cmdNode.Text += "  [" + cmd.Icon + "]";
                        catNode.Nodes.Add(cmdNode);
                    }
                    pluginNode.Nodes.Add(catNode);
                }

                _treePlugins.Nodes.Add(pluginNode);
            }

            _treePlugins.ExpandAll();
            _treePlugins.EndUpdate();
        }

        // ------------------------------------------------------------------
        // 树节点选择 / 移动
        // ------------------------------------------------------------------

        private void OnTreeAfterSelect(object sender, TreeViewEventArgs e)
        {
            // Both selection fields are cleared first so a category node, or a command whose
            // ancestors lack a string Tag, leaves no stale plugin Id behind.
            _selectedCommand = null;
            _selectedPluginId = null;

            if (e.Node.Tag is CommandItem cmd)
            {
                _selectedCommand = cmd;
                // A command node's grandparent is its plugin node, whose Tag holds the plugin Id.
                if (e.Node.Parent?.Parent?.Tag is string pid)
                    _selectedPluginId = pid;
                _propGrid.SelectedObject = cmd;
                // Shows the whole command list of the command's plugin, not just the selected
                // command.
                UpdateRibbonPreview();
                UpdateButtonStates(true);
            }
            else if (e.Node.Tag is string pluginOrCategory && !pluginOrCategory.StartsWith("category:"))
            {
                _selectedPluginId = pluginOrCategory;
                _propGrid.SelectedObject = null;
                UpdateRibbonPreview();
                UpdateButtonStates(false);
            }
            else
            {
                // A category node clears the property grid but leaves the ribbon preview showing
                // what it showed before.
                _propGrid.SelectedObject = null;
                UpdateButtonStates(false);
            }
        }

        /// <summary>
        /// Checked commands take priority over the single selection; only when nothing is checked
        /// does the selected command get moved.
        /// </summary>
        private void OnMoveClick(object sender, EventArgs e)
        {
            var checkedCmds = GetCheckedCommands();
            if (checkedCmds.Count > 0)
            {
                // Every plugin that owns a checked command is excluded from the target list, e.g.
                // two checked commands in plugin A and one in B leave only plugins other than A
                // and B to pick from.
                var sourcePluginIds = checkedCmds.Select(c => c.Key).Distinct().ToList();
                string targetPluginId = PickTargetPlugin(sourcePluginIds);
                if (targetPluginId == null) return;

                foreach (var kv in checkedCmds)
                {
                    // Entries whose source already equals the target, compared without regard to
                    // case, are left in place.
                    if (!string.Equals(kv.Key, targetPluginId, StringComparison.OrdinalIgnoreCase))
                        MoveCommand(kv.Key, targetPluginId, kv.Value);
                }

                // Checkboxes are cleared before rebuilding; PopulateTree would drop them anyway,
                // and the status text reports the count of all checked entries.
                ClearChecked();
                _hasUnsavedChanges = true;
                PopulateTree();
                UpdateStatus($"已将 {checkedCmds.Count} 个命令批量移动到 {targetPluginId}，请保存");
                return;
            }

            if (_selectedCommand == null || string.IsNullOrEmpty(_selectedPluginId))
            { UiDialog.Info(this, "提示", "请先选择一个命令，或勾选多个命令后批量移动。"); return; }

            // The current plugin is excluded, so the chosen target always differs from the source.
            string singlePluginId = PickTargetPlugin(new[] { _selectedPluginId });
            if (singlePluginId == null) return;

            MoveCommand(_selectedPluginId, singlePluginId, _selectedCommand);
            _hasUnsavedChanges = true;
            PopulateTree();
            UpdateStatus("已将命令移动到 " + singlePluginId + "，请保存");
        }

        /// <summary>
        /// Returns the chosen plugin Id or null for cancel or no candidates; the ComboBox only
        /// holds display text, so the Id is recovered by parsing that text after the dialog closes.
        /// </summary>
        private string PickTargetPlugin(IEnumerable<string> excludePluginIds)
        {
            using (var dlg = new Form { Text = "选择目标插件", Size = new Size(360, 200),
                StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false })
            {
                var lbl = new Label { Text = "将命令移动到：", Left = 16, Top = 16, AutoSize = true };
                var combo = new ComboBox { Left = 16, Top = 40, Width = 310,
                    DropDownStyle = ComboBoxStyle.DropDownList };
                foreach (var kv in _pluginCommands)
                {
                    // The exclusion test ignores case, so an Id listed in any casing is left out.
                    if (excludePluginIds != null && excludePluginIds.Any(id =>
                        string.Equals(id, kv.Key, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    if (!_pluginDisplayNames.TryGetValue(kv.Key, out string dn)) dn = kv.Key;
                    combo.Items.Add(dn + " (" + kv.Key + ")");
                }
                // With nothing left to offer, the dialog is disposed by the using block without
                // being shown.
                if (combo.Items.Count == 0)
                { UiDialog.Info(this, "提示", "没有其他可移动到的插件。"); return null; }
                combo.SelectedIndex = 0;

                var ok = new AccentButton { Text = "确定", Left = 160, Top = 90, Width = 80, Height = 32, FromColor = UiTheme.BrandFrom, ToColor = UiTheme.BrandTo, Cursor = Cursors.Hand };
                var cancel = new AccentButton { Text = "取消", Left = 246, Top = 90, Width = 80, Height = 32, Ghost = true, Cursor = Cursors.Hand };
                // The selected text is carried out through dlg.Tag because the combo is local to
                // this method.
                ok.Click += delegate { dlg.Tag = combo.SelectedItem?.ToString(); dlg.DialogResult = DialogResult.OK; dlg.Close(); };
                cancel.Click += delegate { dlg.DialogResult = DialogResult.Cancel; dlg.Close(); };
                dlg.Controls.AddRange(new Control[] { lbl, combo, ok, cancel });
            try
            {
                var ts = NorveDex.Platform.Theme.ThemeSettingsManager.Current;
                // The theme is applied only when a non-default theme is set; any failure is logged
                // and the dialog is still shown unthemed.
                if (ts != null && !ts.IsDefault())
                {
                    NorveDex.Ui.Framework.Ui.Theme.GlobalTheme.ApplyTo(dlg, ts, false);
                }
            }
            catch (Exception themeEx)
            {
                _log.Warning("目标插件对话框动态控件应用主题失败: {0}", themeEx.Message);
            }


                if (dlg.ShowDialog(this) == DialogResult.OK && dlg.Tag is string displayName)
                {
                    int idx = displayName.LastIndexOf(" (");
                    // Takes the text after the last " (" and trims the closing parenthesis, e.g.
                    // "Tools (tools)" gives "tools"; the last occurrence is used so a display name
                    // that itself contains " (" still yields the Id, and text with no " (" is
                    // returned whole.
                    return idx > 0 ? displayName.Substring(idx + 2).TrimEnd(')') : displayName;
                }
                return null;
            }
        }

        // ------------------------------------------------------------------
        // 命令移动（操作内存中的 CommandItem 列表）
        // ------------------------------------------------------------------

        private void MoveCommand(string fromPluginId, string toPluginId, CommandItem cmd)
        {
            // Both Ids must be keys of _pluginCommands; otherwise nothing changes and only a
            // warning is logged.
            if (!_pluginCommands.ContainsKey(fromPluginId) || !_pluginCommands.ContainsKey(toPluginId))
            {
                _log.Warning("移动命令失败：源或目标插件不存在 ({From} → {To})", fromPluginId, toPluginId);
                return;
            }
            // The same CommandItem object moves between lists, so any property edits already made
            // on it travel with it.
            _pluginCommands[fromPluginId].Remove(cmd);
            _pluginCommands[toPluginId].Add(cmd);
            _log.Information("命令 {CmdName} 从 {From} 移动到 {To}", cmd.Name, fromPluginId, toPluginId);
        }

        // ------------------------------------------------------------------
        // 新增 / 删除 / 编辑
        // ------------------------------------------------------------------

        private void OnAddClick(object sender, EventArgs e)
        {
            // Add needs at least one plugin because the fallback below takes the first key.
            if (_pluginCommands.Count == 0)
            { UiDialog.Info(this, "提示", "没有可添加命令的插件。"); return; }

            // 确定目标插件：优先选中的节点（命令 → 类别 → 插件），否则用第一个
            string addPluginId = _selectedPluginId;
            string targetCategory = null;
            if (_treePlugins.SelectedNode != null)
            {
                var sn = _treePlugins.SelectedNode;
                if (sn.Tag is CommandItem)
                {
                    // 选中命令节点 → 从父/祖节点推导
                    addPluginId = sn.Parent?.Parent?.Tag as string;
                    targetCategory = sn.Parent?.Tag as string;
                    if (targetCategory != null && targetCategory.StartsWith("category:"))
                        targetCategory = targetCategory.Substring(9);
                }
                else if (sn.Tag is string tag)
                {
                    if (tag.StartsWith("category:"))
                    {
                        // 选中类别节点 → 取父插件
                        addPluginId = sn.Parent?.Tag as string;
                        targetCategory = tag.Substring(9);
                    }
                    else
                    {
                        // 选中插件节点
                        addPluginId = tag;
                    }
                }
            }
            // Falls back to the alphabetically first plugin when no usable plugin can be derived
            // from the selection.
            if (string.IsNullOrEmpty(addPluginId) || !_pluginCommands.ContainsKey(addPluginId))
                addPluginId = _pluginCommands.Keys.OrderBy(x => x).First();
            if (!_pluginDisplayNames.TryGetValue(addPluginId, out string dnPlugin))
                dnPlugin = addPluginId;

            var newCmd = new CommandItem
            {
                Id = "NewCommand" + DateTime.Now.ToString("HHmmss"),
                Name = "新命令",
                Category = targetCategory,
                Type = "form",
                Status = "active",
                Ribbon = false,
                AiExposed = false,
            };

            // The Id and Name checks below read newCmd itself after the dialog closes, and nothing
            // is added to any list when the dialog is cancelled.
            using (var dlg = new CommandEditorDialog(newCmd))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
            }

            // A command left with a blank Id or Name after OK is discarded rather than added.
            if (string.IsNullOrWhiteSpace(newCmd.Id) || string.IsNullOrWhiteSpace(newCmd.Name))
            { UiDialog.Info(this, "提示", "命令 Id 与名称不能为空。"); return; }

            _pluginCommands[addPluginId].Add(newCmd);
            _hasUnsavedChanges = true;
            PopulateTree();
            UpdateStatus("已在 " + dnPlugin + " 新增命令，请保存");
        }

        private void OnDeleteClick(object sender, EventArgs e)
        {
            if (_selectedCommand == null || string.IsNullOrEmpty(_selectedPluginId))
            { UiDialog.Info(this, "提示", "请先选择一个命令。"); return; }

            if (!UiDialog.Confirm(this, "确认删除", "确定要删除命令 \"" + _selectedCommand.Name + "\" 吗？\n此操作将在保存后从 commands.json 中移除该条目。", null, null, "删 除", "取 消"))
                return;

            // Removal only affects the in-memory list; the file changes when Save writes the
            // lists.
            _pluginCommands[_selectedPluginId].Remove(_selectedCommand);
            // Selection state is cleared because the removed command no longer belongs to any list
            // the tree is built from.
            _selectedCommand = null;
            _selectedPluginId = null;
            _propGrid.SelectedObject = null;
            _hasUnsavedChanges = true;
            PopulateTree();
            UpdateStatus("已删除命令，请保存");
            UpdateButtonStates(false);
        }

        // ------------------------------------------------------------------
        // 复选框批量操作
        // ------------------------------------------------------------------

        private List<KeyValuePair<string, CommandItem>> GetCheckedCommands()
        {
            // Walks exactly the three node levels and pairs each checked command with its plugin
            // node's Id, so the move code knows which list to remove it from; commands hidden by a
            // search filter have no nodes and are never returned.
            var result = new List<KeyValuePair<string, CommandItem>>();
            if (_treePlugins == null) return result;
            foreach (TreeNode pluginNode in _treePlugins.Nodes)
            {
                if (!(pluginNode.Tag is string pid)) continue;
                foreach (TreeNode catNode in pluginNode.Nodes)
                    foreach (TreeNode cmdNode in catNode.Nodes)
                    {
                        if (cmdNode.Checked && cmdNode.Tag is CommandItem ci)
                            result.Add(new KeyValuePair<string, CommandItem>(pid, ci));
                    }
            }
            return result;
        }

        /// <summary>
        /// Only command-level checkboxes are cleared; plugin and category checkboxes keep their
        /// state.
        /// </summary>
        private void ClearChecked()
        {
            if (_treePlugins == null) return;
            foreach (TreeNode pluginNode in _treePlugins.Nodes)
                foreach (TreeNode catNode in pluginNode.Nodes)
                    foreach (TreeNode cmdNode in catNode.Nodes)
                        cmdNode.Checked = false;
        }

        /// <summary>
        /// Stops at the first checked command node; used to keep the Move button enabled when
        /// commands are checked but none is selected.
        /// </summary>
        private bool HasCheckedCommands()
        {
            if (_treePlugins == null) return false;
            foreach (TreeNode pluginNode in _treePlugins.Nodes)
                foreach (TreeNode catNode in pluginNode.Nodes)
                    foreach (TreeNode cmdNode in catNode.Nodes)
                        if (cmdNode.Checked && cmdNode.Tag is CommandItem) return true;
            return false;
        }

        // ------------------------------------------------------------------
        // 搜索 / 过滤
        // ------------------------------------------------------------------

        private const string SearchPlaceholder = "搜索 名称 / 分类 / Id（回车过滤）…";

        /// <summary>
        /// Clears the placeholder on focus; setting Text fires TextChanged, which runs the filter
        /// with an empty keyword and rebuilds the full tree.
        /// </summary>
        private void OnSearchEnter(object sender, EventArgs e)
        {
            if (_txtSearch.Text == SearchPlaceholder)
            {
                _txtSearch.Text = "";
                _txtSearch.ForeColor = Color.Black;
            }
        }

        /// <summary>
        /// Restores the gray placeholder when the box is left blank; the filter treats that text as
        /// an empty keyword.
        /// </summary>
        private void OnSearchLeave(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_txtSearch.Text))
            {
                _txtSearch.Text = SearchPlaceholder;
                _txtSearch.ForeColor = Color.Gray;
            }
        }

        /// <summary>
        /// Fires on every change, so the tree is rebuilt on each keystroke, not only on Enter.
        /// </summary>
        private void OnSearchTextChanged(object sender, EventArgs e)
        {
            ApplySearchFilter();
        }

        private void OnSearchKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                ApplySearchFilter();
                // SuppressKeyPress keeps Enter and Escape from reaching the TextBox, which would
                // otherwise beep in a single-line box.
                e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.Escape)
            {
                // Setting Text to empty already triggers a full rebuild through TextChanged; the
                // explicit call after it rebuilds once more.
                _txtSearch.Text = "";
                ApplySearchFilter();
                e.SuppressKeyPress = true;
            }
        }

        /// <summary>依据搜索文本过滤树中的命令节点。</summary>
        private void ApplySearchFilter()
        {
            // Nothing is filtered in place: an empty keyword rebuilds the full tree, otherwise a
            // new tree is built from only the matching commands.
            if (_treePlugins == null) return;

            // Placeholder text and whitespace-only input both count as an empty keyword.
            string keyword = (_txtSearch != null && _txtSearch.Text != SearchPlaceholder)
                ? _txtSearch.Text.Trim() : "";

            // 空关键词 → 重新生成完整树
            if (string.IsNullOrEmpty(keyword))
            {
                PopulateTree();
                // The remembered selection keeps the buttons enabled even though the rebuilt tree
                // has no selected node.
                UpdateButtonStates(_selectedCommand != null);
                return;
            }

            // 非空关键词 → 构建过滤后的树
            _treePlugins.BeginUpdate();
            // try/finally ensures EndUpdate runs even if building a node throws, so the tree does
            // not stay frozen.
            try
            {
                _treePlugins.Nodes.Clear();

                foreach (var kv in _pluginCommands.OrderBy(kv => kv.Key))
                {
                    string pluginId = kv.Key;
                    var commands = kv.Value;

                    if (!_pluginDisplayNames.TryGetValue(pluginId, out string displayName))
                        displayName = pluginId;

                    // Sorting by name before grouping keeps each category's commands in name
                    // order, since GroupBy preserves the source order within each group.
                    var matched = commands.Where(c => MatchesSearch(c, keyword)).OrderBy(c => c.Name).ToList();
                    // Plugins with no matches are left out, and the counts on plugin and category
                    // nodes show matches only.
                    if (matched.Count == 0) continue;

                    string tag = IsFreePlugin(pluginId) ? "  [免费]" : "";
                    var pluginNode = new TreeNode($"{displayName} ({pluginId}){tag}  [{matched.Count} 条]")
                    {
                        Tag = pluginId,
                        NodeFont = _pluginNodeFont ?? (_pluginNodeFont = new Font(_treePlugins.Font, FontStyle.Bold))
                    };

                    var catGroups = matched.GroupBy(c =>
                        string.IsNullOrEmpty(c.Category) ? "未分类" : c.Category).OrderBy(g => g.Key);

                    foreach (var catGroup in catGroups)
                    {
                        var catNode = new TreeNode($"{catGroup.Key} ({catGroup.Count()})")
                        {
                            Tag = "category:" + catGroup.Key,
                        };

                        foreach (var cmd in catGroup)
                        {
                            var cmdNode = new TreeNode(cmd.Name)
                            {
                                Tag = cmd,
                                ForeColor = string.Equals(cmd.Status, "disabled", StringComparison.OrdinalIgnoreCase)
                                    ? Color.Gray : Color.Black
                            };
                            if (!string.IsNullOrEmpty(cmd.Icon))
                                cmdNode.Text += "  [" + cmd.Icon + "]";
                            catNode.Nodes.Add(cmdNode);
                        }
                        pluginNode.Nodes.Add(catNode);
                    }

                    _treePlugins.Nodes.Add(pluginNode);
                }

                _treePlugins.ExpandAll();
            }
            finally
            {
                _treePlugins.EndUpdate();
            }

            UpdateButtonStates(_selectedCommand != null);
        }

        /// <summary>判断命令是否匹配搜索关键词（匹配名称、Id、分类、AI描述）。</summary>
        private static bool MatchesSearch(CommandItem cmd, string keyword)
        {
            // Each field is a case-insensitive substring test, e.g. "exp" matches an Id of
            // "ExportSheet"; null fields are skipped, and an empty keyword matches everything.
            if (cmd == null) return false;
            if (string.IsNullOrEmpty(keyword)) return true;
            if (cmd.Name != null && cmd.Name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (cmd.Id != null && cmd.Id.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (cmd.Category != null && cmd.Category.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (cmd.AiDescription != null && cmd.AiDescription.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        // ------------------------------------------------------------------
        // Ribbon 预览
        // ------------------------------------------------------------------

        private void UpdateRibbonPreview()
        {
            // The live list of the selected plugin is passed, so the preview reflects unsaved
            // moves, adds and edits.
            if (_ribbonPreview == null) return;
            if (!string.IsNullOrEmpty(_selectedPluginId) && _pluginCommands.ContainsKey(_selectedPluginId))
                _ribbonPreview.UpdatePreview(_selectedPluginId, _pluginCommands[_selectedPluginId]);
            else
                _ribbonPreview.Clear();
        }

        // ------------------------------------------------------------------
        // 双击命令打开编辑
        // ------------------------------------------------------------------

        private void OnTreeNodeDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            // Sets the selection fields directly because a double-click does not go through
            // OnTreeAfterSelect, then reuses the Edit handler.
            if (e.Node.Tag is CommandItem cmd)
            {
                _selectedCommand = cmd;
                if (e.Node.Parent?.Parent?.Tag is string pid)
                    _selectedPluginId = pid;
                OnEditClick(sender, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The tree is rebuilt and the change marked unsaved only when the editor returns OK.
        /// </summary>
        private void OnEditClick(object sender, EventArgs e)
        {
            if (_selectedCommand == null) { UiDialog.Info(this, "提示", "请先选择一个命令。"); return; }
            using (var dlg = new CommandEditorDialog(_selectedCommand))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    _hasUnsavedChanges = true;
                    PopulateTree();
                    UpdateStatus("已编辑命令，请保存");
                }
            }
        }

        /// <summary>启用/停用命令（切换 status 字段）。</summary>
        private void OnToggleStatusClick(object sender, EventArgs e)
        {
            // Any Status other than "disabled", including null or an unknown value, becomes
            // "disabled"; only "disabled" switches back to "active".
            if (_selectedCommand == null)
            {
                UiDialog.Info(this, "提示", "请先选择一个命令。");
                return;
            }
            bool wasDisabled = string.Equals(_selectedCommand.Status, "disabled", StringComparison.OrdinalIgnoreCase);
            _selectedCommand.Status = wasDisabled ? "active" : "disabled";
            _hasUnsavedChanges = true;
            PopulateTree();
            UpdateStatus(wasDisabled ? "已启用命令" : "已禁用命令");
        }

        // ------------------------------------------------------------------
        // 保存 / 刷新
        // ------------------------------------------------------------------

        private void OnSaveClick(object sender, EventArgs e)
        {
            // Each plugin's whole list is written to its own file, and saved counts only the
            // plugins actually written.
            try
            {
                int saved = 0;
                foreach (var kv in _pluginCommands)
                {
                    string pid = kv.Key;
                    // A plugin whose file has disappeared since the scan is skipped and logged,
                    // not recreated.
                    if (!_pluginJsonPaths.TryGetValue(pid, out string jsonPath) || !File.Exists(jsonPath))
                    { _log.Warning("插件 {PluginId} 无 JSON 路径，跳过保存", pid); continue; }

                    // If a write throws, files written earlier in the loop stay written, while the
                    // unsaved flag and OriginalId values below are left untouched.
                    CommandJsonWriter.WriteCommands(jsonPath, kv.Value);
                    saved++;
                    _log.Information("已保存插件 {PluginId} 的 commands.json ({Count} 条)", pid, kv.Value.Count);
                }

                // Cleared once the loop finishes, even when some plugins were skipped for lack of
                // a file.
                _hasUnsavedChanges = false;
                foreach (var kv in _pluginCommands)
                    foreach (var cmd in kv.Value)
                        cmd.OriginalId = null;

                UpdateStatus($"已保存 {saved} 个插件的 commands.json");
                UiDialog.Info(this, "保存成功", $"已保存 {saved} 个插件的命令配置。\n\n请重启 WPS/Excel 或刷新 Ribbon 以使更改生效。");
            }
            catch (Exception ex)
            {
                _log.Error(ex, "保存 commands.json 失败");
                UiDialog.Error(this, "错误", "保存失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Reloading throws away all in-memory edits by rescanning the files, after confirmation
        /// when there are unsaved changes.
        /// </summary>
        private void OnRefreshClick(object sender, EventArgs e)
        {
            if (_hasUnsavedChanges)
            {
                if (!UiDialog.Confirm(this, "确认", "有未保存的更改，确定要重新加载吗？", null, null, "确 定", "取 消")) return;
            }
            ScanPlugins();
            PopulateTree();
            _hasUnsavedChanges = false;
            UpdateStatus("已重新加载");
        }

        // ------------------------------------------------------------------
        // UI 辅助
        // ------------------------------------------------------------------

        private void UpdateButtonStates(bool commandSelected)
        {
            // Edit, toggle and delete need a selected command; Move also accepts checked commands;
            // Add needs at least one loaded plugin.
            if (_btnEdit != null) _btnEdit.Enabled = commandSelected;
            if (_btnMove != null) _btnMove.Enabled = commandSelected || HasCheckedCommands();
            if (_btnToggleStatus != null) _btnToggleStatus.Enabled = commandSelected;
            if (_btnAdd != null) _btnAdd.Enabled = _pluginCommands.Count > 0;
            if (_btnDelete != null) _btnDelete.Enabled = commandSelected;
        }

        /// <summary>
        /// The null check lets this run before the label exists.
        /// </summary>
        private void UpdateStatus(string text)
        {
            if (_lblStatus != null) _lblStatus.Text = text;
        }

        /// <summary>
        /// Checking or unchecking a node can change whether Move is allowed, so button states are
        /// recomputed.
        /// </summary>
        private void OnTreeAfterCheck(object sender, TreeViewEventArgs e)
        {
            UpdateButtonStates(_selectedCommand != null);
        }

        /// <summary>
        /// Raised by the ribbon preview; the grid is refreshed so it shows the selected command's
        /// current values, and the change counts as unsaved.
        /// </summary>
        private void OnRibbonToggled(object sender, EventArgs e)
        {
            _hasUnsavedChanges = true;
            if (_propGrid != null)
                _propGrid.Refresh();
            UpdateStatus("已切换命令 Ribbon 可见性，请保存");
            UpdateButtonStates(_selectedCommand != null);
        }

        // ------------------------------------------------------------------
        // 控件构建
        // ------------------------------------------------------------------

        private void BuildToolbar()
        {
            // The buttons are created and positioned in InitializeComponent but only placed on the
            // toolbar here, after the design-time guard, so the designer shows an empty toolbar.
            _panelToolbar.Controls.Clear();
            _panelToolbar.Controls.Add(_btnEdit);
            _panelToolbar.Controls.Add(_btnMove);
            _panelToolbar.Controls.Add(_btnToggleStatus);
            _panelToolbar.Controls.Add(_btnAdd);
            _panelToolbar.Controls.Add(_btnDelete);
            _panelToolbar.Controls.Add(_btnSave);
            _panelToolbar.Controls.Add(_btnRefresh);

            // 数据导出中心
            var btnExport = new AccentButton
            {
                Text = "数据导出中心",
                FromColor = Color.FromArgb(45, 106, 250),
                ToColor = Color.FromArgb(96, 150, 255),
                Size = new Size(96, 28),
                Location = new Point(608, 6),
                Cursor = System.Windows.Forms.Cursors.Hand,
            };
            // Toolbar buttons follow a fixed layout: each button starts at the previous X plus
            // width plus 8, giving 8, 106, 204, 282, 360, 438, 526. The export button sits at 526
            // + 70 + 12 = 608.
            btnExport.Click += (_, __) =>
            {
                // The export window is modal and disposed as soon as it closes.
                using (var dlg = new DataCenterForm())
                    dlg.ShowDialog(this);
            };
            _panelToolbar.Controls.Add(btnExport);

            // 按钮图标
            _btnEdit.Image = ResourceHelper.GetResourceBitmap("list.png");
            _btnMove.Image = ResourceHelper.GetResourceBitmap("Sort.png");
            _btnToggleStatus.Image = ResourceHelper.GetResourceBitmap("check.png");
            _btnAdd.Image = ResourceHelper.GetResourceBitmap("tag.png");
            _btnDelete.Image = ResourceHelper.GetResourceBitmap("cancel.png");
            _btnSave.Image = ResourceHelper.GetResourceBitmap("download.png");
            _btnRefresh.Image = ResourceHelper.GetResourceBitmap("arrow_circular.png");

            // Click handlers are attached here, not in WireEvents, and BuildToolbar runs once from
            // the constructor, so each handler is attached once.
            _btnEdit.Click += OnEditClick;
            _btnMove.Click += OnMoveClick;
            _btnToggleStatus.Click += OnToggleStatusClick;
            _btnAdd.Click += OnAddClick;
            _btnDelete.Click += OnDeleteClick;
            _btnSave.Click += OnSaveClick;
            _btnRefresh.Click += OnRefreshClick;

            try
            {
                var ts = NorveDex.Platform.Theme.ThemeSettingsManager.Current;
                // The theme is applied to the toolbar only for a non-default theme, and a failure
                // is logged without stopping the form.
                if (ts != null && !ts.IsDefault())
                {
                    NorveDex.Ui.Framework.Ui.Theme.GlobalTheme.ApplyTo(_panelToolbar, ts, false);
                }
            }
            catch (Exception themeEx)
            {
                _log.Warning("工具栏动态按钮应用主题失败: {0}", themeEx.Message);
            }


        }

        /// <summary>
        /// Runs once from the constructor after InitializeComponent; the ribbon preview event is
        /// hooked only when the preview control exists.
        /// </summary>
        private void WireEvents()
        {
            _treePlugins.AfterSelect += new TreeViewEventHandler(OnTreeAfterSelect);
            _treePlugins.AfterCheck += OnTreeAfterCheck;
            _treePlugins.NodeMouseDoubleClick += OnTreeNodeDoubleClick;
            _txtSearch.Enter += OnSearchEnter;
            _txtSearch.Leave += OnSearchLeave;
            _txtSearch.TextChanged += OnSearchTextChanged;
            _txtSearch.KeyDown += OnSearchKeyDown;
            if (_ribbonPreview != null)
                _ribbonPreview.RibbonToggled += OnRibbonToggled;
        }

        /// <summary>
        /// The shared bold plugin font is disposed after base.Dispose has disposed the tree whose
        /// nodes use it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) { components.Dispose(); }
            base.Dispose(disposing);
            if (disposing) _pluginNodeFont?.Dispose();
        }

        /// <summary>
        /// Controls are added to the form in the order split container, toolbar, status label;
        /// WinForms docks the last-added controls first, so the toolbar takes the top, the label
        /// the bottom and the split container fills what remains, and in the left panel the search
        /// box is added after the tree for the same reason so it docks at the top above the filled
        /// tree.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this._splitMain = new System.Windows.Forms.SplitContainer();
            this._splitRight = new System.Windows.Forms.SplitContainer();
            this._treePlugins = new System.Windows.Forms.TreeView();
            this._panelRight = new System.Windows.Forms.Panel();
            this._propGrid = new System.Windows.Forms.PropertyGrid();
            this._ribbonPreview = new NorveDex.AddIn.RibbonPreviewPanel();
            this._panelToolbar = new System.Windows.Forms.Panel();
            this._btnEdit = new NorveDex.AddIn.AccentButton();
            this._btnMove = new NorveDex.AddIn.AccentButton();
            this._btnToggleStatus = new NorveDex.AddIn.AccentButton();
            this._btnAdd = new NorveDex.AddIn.AccentButton();
            this._btnDelete = new NorveDex.AddIn.AccentButton();
            this._btnSave = new NorveDex.AddIn.AccentButton();
            this._btnRefresh = new NorveDex.AddIn.AccentButton();
            this._lblStatus = new System.Windows.Forms.Label();
            this._txtSearch = new System.Windows.Forms.TextBox();
            ((System.ComponentModel.ISupportInitialize)(this._splitMain)).BeginInit();
            this._splitMain.Panel1.SuspendLayout();
            this._splitMain.Panel2.SuspendLayout();
            this._splitMain.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._splitRight)).BeginInit();
            this._splitRight.Panel1.SuspendLayout();
            this._splitRight.Panel2.SuspendLayout();
            this._splitRight.SuspendLayout();
            this._panelRight.SuspendLayout();
            this._panelToolbar.SuspendLayout();
            this.SuspendLayout();
            // 
            // _splitMain
            // 
            this._splitMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this._splitMain.Location = new System.Drawing.Point(0, 40);
            this._splitMain.Name = "_splitMain";
            // 
            // _splitMain.Panel1
            // 
            this._splitMain.Panel1.BackColor = System.Drawing.Color.FromArgb(249, 250, 251);
            this._splitMain.Panel2.BackColor = System.Drawing.Color.FromArgb(249, 250, 251);
            this._splitMain.Panel1.Controls.Add(this._treePlugins);
            this._splitMain.Panel1.Controls.Add(this._txtSearch);
            this._splitMain.Panel1.Padding = new System.Windows.Forms.Padding(4);
            // 
            // _treePlugins
            // 
            this._treePlugins.Dock = System.Windows.Forms.DockStyle.Fill;
            this._treePlugins.Name = "_treePlugins";
            this._treePlugins.BackColor = System.Drawing.Color.White;
            this._treePlugins.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._treePlugins.ItemHeight = 24;
            this._treePlugins.ShowNodeToolTips = true;
            this._treePlugins.Indent = 20;
            this._treePlugins.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this._treePlugins.CheckBoxes = true;
            // 搜索框（树顶）
            _txtSearch.Dock = System.Windows.Forms.DockStyle.Top;
            _txtSearch.Height = 30;
            _txtSearch.Margin = new Padding(0, 0, 0, 6);
            _txtSearch.Font = new Font("微软雅黑", 9F);
            _txtSearch.BorderStyle = BorderStyle.FixedSingle;
            _txtSearch.ForeColor = Color.Gray;
            _txtSearch.Name = "_txtSearch";
            _txtSearch.Text = SearchPlaceholder;
            this._splitMain.Panel2.Controls.Add(this._splitRight);
            this._splitMain.Panel2.Padding = new System.Windows.Forms.Padding(4);
            // 
            // _splitRight
            // 
            this._splitRight.Dock = System.Windows.Forms.DockStyle.Fill;
            this._splitRight.Name = "_splitRight";
            this._splitRight.Orientation = System.Windows.Forms.Orientation.Horizontal;
            this._splitRight.SplitterWidth = 6;
            // Panel1: preview panel
            this._splitRight.Panel1.BackColor = System.Drawing.Color.FromArgb(249, 250, 251);
            this._splitRight.Panel1.Controls.Add(this._ribbonPreview);
            this._splitRight.Panel1.Padding = new System.Windows.Forms.Padding(0, 0, 0, 4);
            // Panel2: property grid
            this._splitRight.Panel2.BackColor = System.Drawing.Color.FromArgb(249, 250, 251);
            this._splitRight.Panel2.Controls.Add(this._propGrid);
            this._splitRight.Panel2.Padding = new System.Windows.Forms.Padding(0, 4, 0, 0);
            // 
            // _ribbonPreview
            // 
            this._ribbonPreview.Dock = System.Windows.Forms.DockStyle.Fill;
            this._ribbonPreview.Name = "_ribbonPreview";
            // 
            // _propGrid
            // 
            this._propGrid.Dock = System.Windows.Forms.DockStyle.Fill;
            this._propGrid.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._propGrid.HelpVisible = true;
            this._propGrid.Name = "_propGrid";
            this._propGrid.ToolbarVisible = false;
            this._propGrid.PropertySort = PropertySort.Categorized;
            this._propGrid.BackColor = System.Drawing.Color.White;
            // 
            // _panelToolbar
            // 
            this._panelToolbar.Dock = System.Windows.Forms.DockStyle.Top;
            this._panelToolbar.Height = 40;
            this._panelToolbar.BackColor = System.Drawing.Color.White;
            this._panelToolbar.Name = "_panelToolbar";
            this._panelToolbar.Padding = new System.Windows.Forms.Padding(8, 6, 8, 6);
            // 
            // _btnEdit (AccentButton-style)
            // 
            _btnEdit.Text = "编辑命令";
            _btnEdit.FromColor = Color.FromArgb(45, 106, 250);
            _btnEdit.ToColor = Color.FromArgb(96, 150, 255);
            _btnEdit.Ghost = false;
            _btnEdit.Enabled = false;
            _btnEdit.Cursor = Cursors.Hand;
            _btnEdit.Size = new Size(90, 28);
            _btnEdit.Location = new Point(8, 6);
            // 
            // _btnMove
            // 
            _btnMove.Text = "移动到…";
            _btnMove.FromColor = Color.FromArgb(45, 106, 250);
            _btnMove.ToColor = Color.FromArgb(96, 150, 255);
            _btnMove.Ghost = true;
            _btnMove.Enabled = false;
            _btnMove.Cursor = Cursors.Hand;
            _btnMove.Size = new Size(90, 28);
            _btnMove.Location = new Point(106, 6);
            // 
            // _btnToggleStatus
            // 
            _btnToggleStatus.Text = "启/停";
            _btnToggleStatus.FromColor = Color.FromArgb(45, 106, 250);
            _btnToggleStatus.ToColor = Color.FromArgb(96, 150, 255);
            _btnToggleStatus.Ghost = true;
            _btnToggleStatus.Enabled = false;
            _btnToggleStatus.Cursor = Cursors.Hand;
            _btnToggleStatus.Size = new Size(70, 28);
            _btnToggleStatus.Location = new Point(204, 6);
            // 
            // _btnAdd
            // 
            _btnAdd.Text = "新增命令";
            _btnAdd.FromColor = Color.FromArgb(45, 106, 250);
            _btnAdd.ToColor = Color.FromArgb(96, 150, 255);
            _btnAdd.Ghost = false;
            _btnAdd.Enabled = true;
            _btnAdd.Cursor = Cursors.Hand;
            _btnAdd.Size = new Size(70, 28);
            _btnAdd.Location = new Point(282, 6);
            // 
            // _btnDelete
            // 
            _btnDelete.Text = "删除";
            _btnDelete.FromColor = Color.FromArgb(239, 68, 68);
            _btnDelete.ToColor = Color.FromArgb(248, 113, 113);
            _btnDelete.Ghost = false;
            _btnDelete.Enabled = false;
            _btnDelete.Cursor = Cursors.Hand;
            _btnDelete.Size = new Size(70, 28);
            _btnDelete.Location = new Point(360, 6);
            // 
            // _btnSave
            // 
            _btnSave.Text = "保存";
            _btnSave.FromColor = Color.FromArgb(34, 197, 94);
            _btnSave.ToColor = Color.FromArgb(52, 211, 153);
            _btnSave.Ghost = false;
            _btnSave.Enabled = true;
            _btnSave.Cursor = Cursors.Hand;
            _btnSave.Size = new Size(70, 28);
            _btnSave.Location = new Point(438, 6);
            // 
            // _btnRefresh
            // 
            _btnRefresh.Text = "刷新";
            _btnRefresh.FromColor = Color.FromArgb(45, 106, 250);
            _btnRefresh.ToColor = Color.FromArgb(96, 150, 255);
            _btnRefresh.Ghost = true;
            _btnRefresh.Enabled = true;
            _btnRefresh.Cursor = Cursors.Hand;
            _btnRefresh.Size = new Size(70, 28);
            _btnRefresh.Location = new Point(526, 6);
            // 
            // _lblStatus
            // 
            this._lblStatus.Dock = System.Windows.Forms.DockStyle.Bottom;
            this._lblStatus.Font = new System.Drawing.Font("微软雅黑", 9F);
            this._lblStatus.Height = 24;
            this._lblStatus.Name = "_lblStatus";
            this._lblStatus.Text = "就绪";
            this._lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this._lblStatus.Padding = new System.Windows.Forms.Padding(8, 0, 0, 0);
            this._lblStatus.BackColor = System.Drawing.Color.FromArgb(249, 250, 251);
            this._lblStatus.ForeColor = System.Drawing.Color.FromArgb(156, 163, 175);
            // 
            // PluginManagerForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1000, 640);
            this.Controls.Add(this._splitMain);
            this.Controls.Add(this._panelToolbar);
            this.Controls.Add(this._lblStatus);
            this.Font = new System.Drawing.Font("微软雅黑", 9F);
            this.MinimumSize = new System.Drawing.Size(800, 480);
            this.Name = "PluginManagerForm";
            this.BackColor = System.Drawing.Color.FromArgb(249, 250, 251);
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "插件管理控制台";
            this._splitMain.Panel1.ResumeLayout(false);
            this._splitMain.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this._splitMain)).EndInit();
            this._splitMain.ResumeLayout(false);
            this._splitRight.Panel1.ResumeLayout(false);
            this._splitRight.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this._splitRight)).EndInit();
            this._splitRight.ResumeLayout(false);
            this._panelRight.ResumeLayout(false);
            this._panelToolbar.ResumeLayout(false);
            this.ResumeLayout(false);

        }


    }
}
