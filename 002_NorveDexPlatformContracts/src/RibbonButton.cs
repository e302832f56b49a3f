namespace NorveDex.Platform.Contracts
{
    /// <summary>
    /// 工具栏按钮数据
    /// </summary>
    [System.Serializable]
    public class RibbonButton
    {
        /// <summary>
        /// 按钮唯一 ID
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// 按钮显示文字
        /// </summary>
        public string Label { get; set; }

        /// <summary>
        /// 命令标识（用于路由到插件内部方法）
        /// </summary>
        public string Tag { get; set; }

        /// <summary>
        /// 图标资源名
        /// </summary>
        public string Image { get; set; }

        /// <summary>
        /// 提示文字
        /// </summary>
        public string Tooltip { get; set; }

        /// <summary>
        /// 命令对应的方法名
        /// </summary>
        public string OnAction { get; set; }

        /// <summary>
        /// 是否启用
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// 是否可见
        /// </summary>
        public bool Visible { get; set; }

        /// <summary>
        /// String fields start empty so readers need no null checks. Tooltip, OwnerPluginId,
        /// GroupLabel and TabLabel are not set here and stay null.
        /// </summary>
        public RibbonButton()
        {
            Id = string.Empty;
            Label = string.Empty;
            // PluginRibbonRegistry routes commands by Tag when it is non-empty, and falls back to
            // Id otherwise.
            Tag = string.Empty;
            Image = string.Empty;
            OnAction = string.Empty;
            Enabled = true;
            Visible = true;
            Size = "large";
            ButtonType = "button";
            MenuItems = null;
        }

        /// <summary>
        /// 按钮大小："large"（大按钮）或 "small"（小按钮）
        /// </summary>
        public string Size { get; set; }

        /// <summary>
        /// 所属插件 ID（用于路由）
        /// </summary>
        public string OwnerPluginId { get; set; }

        /// <summary>
        /// 按钮类型："button" 或 "menu"
        /// </summary>
        public string ButtonType { get; set; }

        /// <summary>
        /// 菜单项数组（仅当 ButtonType="menu" 时有效）
        /// </summary>
        public RibbonButton[] MenuItems { get; set; }

        /// <summary>
        /// 分组名称（用于从 registry 构建 group→button 映射）
        /// </summary>
        public string GroupLabel { get; set; }

        /// <summary>
        /// 分组所属的 Ribbon Tab 名称（软件自定义）
        /// </summary>
        public string TabLabel { get; set; }

        /// <summary>
        /// Chaining to this() keeps the defaults for fields not listed here, such as Size "large".
        /// Null arguments become empty strings, not null.
        /// </summary>
        public RibbonButton(string id, string label, string tag = "", string image = "",
            string onAction = "", bool enabled = true, bool visible = true)
            : this()
        {
            Id = id ?? string.Empty;
            Label = label ?? string.Empty;
            Tag = tag ?? string.Empty;
            Image = image ?? string.Empty;
            OnAction = onAction ?? string.Empty;
            Enabled = enabled;
            Visible = visible;
            ButtonType = "button";
            MenuItems = null;
        }
    }
}
