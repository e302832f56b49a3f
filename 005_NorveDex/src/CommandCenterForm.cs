/*
 * Shows the command catalog grouped by category in a tree on the left and the selected command's
 * fields on the right. The "运行" button runs the command by its id through the runner, and every
 * outcome goes as a timestamped line into the read-only run-info text box. The three-argument
 * constructor stores its dependencies and wires the click, selection and Load handlers. Load fills
 * the tree and then writes startup messages. Leaf nodes carry their catalog item in Tag, and that
 * link is how selection and running find the command.
 */
using System;
using System.Windows.Forms;
using NorveDex.Platform.Contracts.Commands;
using NorveDex.Ui.Framework.Ui.Modern;
using NorveDex.Ui.Framework.Ui.Theme;

namespace NorveDex.Ui.Framework
{
    /// <summary>
    /// 功能（命令）面板 —— 命令清单的可视化视图。
    /// 左侧按分类树形展示命令，右侧展示命令属性（显示名 / 分类 / VBA 源路径 / 状态 / 说明）。
    /// 底部「运行」按钮通过命令运行器执行选中命令，并将结果写入窗口内的运行信息区（不弹窗）。
    /// </summary>
    public partial class CommandCenterForm : HostedFormBase
    {
        /// <summary>
        /// _host and _runner may be null: _host is only used through ?., and every use of _runner
        /// is guarded by a null check.
        /// </summary>
        private readonly ICommandContext _host;
        private readonly ICommandCatalog _catalog;
        private readonly ICommandRunner _runner;

        /// <summary>
        /// This constructor sets up only layout and theme. No handlers are wired and no catalog is
        /// stored, so the tree stays empty and the button does nothing.
        /// </summary>
        public CommandCenterForm()
        {
            InitializeComponent();
            ApplyThemeNow();
        }

        /// <summary>
        /// 主构造函数：接收宿主上下文、命令清单与命令运行器，绑定左侧树、右侧属性面板与「运行」按钮。
        /// </summary>
        public CommandCenterForm(ICommandContext host, ICommandCatalog catalog, ICommandRunner runner)
        {
            InitializeComponent();
            ApplyThemeNow();

            // 保存宿主上下文、命令清单与运行器。
            _host = host;
            _catalog = catalog;
            _runner = runner;

            TopMost = true; // 置顶显示。

            // 运行按钮：通过运行器执行选中命令，并将结果写入运行信息区。
            _btnRun.Click += BtnRun_Click;

            // 左侧命令树：选中节点后右侧展示命令属性。
            _tree.AfterSelect += Tree_AfterSelect;

            // Filling the tree and writing the startup messages wait until Load, after
            // construction has finished.
            Load += CommandCenterForm_Load;
        }

        #region 初始化

        /// <summary>
        /// The tree is built first, then the command count and the catalog warnings are written.
        /// Runner warnings are written only when a runner was injected.
        /// </summary>
        private void CommandCenterForm_Load(object sender, EventArgs e)
        {
            BuildTree();
            AppendRunInfo("命令中心已就绪。共 " + _catalog.Commands.Count + " 条命令。");
            foreach (var w in _catalog.Warnings)
            {
                AppendRunInfo("清单警告：" + w);
            }
            if (_runner != null)
            {
                foreach (var w in _runner.Warnings)
                {
                    AppendRunInfo("注册警告：" + w);
                }
            }
        }

        /// <summary>按 category 将命令分组填充到左侧 TreeView。</summary>
        private void BuildTree()
        {
            // BeginUpdate/EndUpdate hold back redraws while many nodes are added. Clear means a
            // second call rebuilds the tree rather than appending duplicates.
            _tree.BeginUpdate();
            _tree.Nodes.Clear();

            foreach (var group in _catalog.ByCategory())
            {
                // A null or empty category key is grouped under the literal "(未分类)" node.
                string cat = string.IsNullOrEmpty(group.Key) ? "(未分类)" : group.Key;
                var catNode = _tree.Nodes.Add(cat);
                foreach (var item in group)
                {
                    string display = string.IsNullOrEmpty(item.Name) ? item.Id : item.Name;
                    // The comparison ignores case, so "done" or "Done" gets no suffix. A null or
                    // any other status gets " [待移植]".
                    if (!String.Equals(item.Status, "DONE", StringComparison.OrdinalIgnoreCase))
                    {
                        display += " [待移植]";
                    }
                    var node = catNode.Nodes.Add(display);
                    // Only leaf nodes get a Tag. Category nodes keep a null Tag, and SelectedItem
                    // relies on that to tell the two kinds apart.
                    node.Tag = item;
                }
            }

            _tree.ExpandAll();
            _tree.EndUpdate();
        }

        #endregion

        #region 属性面板 / 运行

        /// <summary>选中左侧树节点 → 更新右侧属性面板。</summary>
        private void Tree_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // A category node has no item. Both the name and the category label show its text, the
            // other fields are cleared, and running is disabled.
            var item = SelectedItem();
            if (item == null)
            {
                var node = _tree.SelectedNode;
                _lblName.Text = node == null ? string.Empty : node.Text;
                _lblCategory.Text = node == null ? string.Empty : node.Text;
                _lblSource.Text = string.Empty;
                _lblStatus.Text = string.Empty;
                _lblNotes.Text = string.Empty;
                _btnRun.Enabled = false;
                return;
            }

            _lblName.Text = string.IsNullOrEmpty(item.Name) ? item.Id : item.Name;
            _lblCategory.Text = item.Category ?? string.Empty;
            _lblSource.Text = string.IsNullOrEmpty(item.VbaSource) ? "(未登记)" : item.VbaSource;
            _lblStatus.Text = item.Status ?? string.Empty;
            _lblNotes.Text = item.Notes ?? string.Empty;
            _btnRun.Enabled = true;
        }

        /// <summary>获取左侧树当前选中节点对应的命令清单条目，未选中时返回 <see langword="null"/>。</summary>
        private ICommandItem SelectedItem()
        {
            var node = _tree.SelectedNode;
            // The as cast yields null for a null Tag or any Tag that is not an ICommandItem.
            return node == null ? null : node.Tag as ICommandItem;
        }

        private void BtnRun_Click(object sender, EventArgs e)
        {
            // Without a runner, only an explanatory line is written.
            if (_runner != null)
            {
                var item = SelectedItem();
                if (item == null)
                {
                    AppendRunInfo("请先在左侧选择一条命令。");
                    return;
                }

                // Run is called synchronously inside the click handler, so the window does not
                // repaint until it returns. A null or empty result is replaced by a placeholder in
                // the run info.
                string result = _runner.Run(item.Id);
                AppendRunInfo("▶ [" + item.Id + "] " + (string.IsNullOrEmpty(result) ? "(命令已执行，无返回文本)" : result));
                // Logging to the host is best effort: a null host skips it and any exception is
                // swallowed. A null result leaves nothing after the arrow.
                try { _host?.Log("[命令中心] " + item.Id + " → " + result); } catch { }
                return;
            }

            AppendRunInfo("命令中心未注入运行器（CommandRunner），命令不可执行。");
        }

        /// <summary>向运行信息区追加一行带时间戳的日志（非弹窗）。</summary>
        private void AppendRunInfo(string text)
        {
            try
            {
                // Each line is prefixed with a 24-hour "HH:mm:ss" time and ends with CRLF, which
                // keeps one entry per line in the multiline box. Any exception is swallowed, so
                // writing run info never interrupts the caller.
                _txtRunInfo.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + text + "\r\n");
            }
            catch { }
        }

        #endregion
    }
}
