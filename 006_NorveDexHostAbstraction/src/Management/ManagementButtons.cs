/*
 * Builds a ribbon group for a plugin holding one split button, whose menu lists up to five
 * built-in management commands, then registers that group together with the caller's groups
 * through the host. Every item routes clicks to the "OnPluginCommand" callback and carries its
 * command Id in Tag. Items whose command Id is blank are left out. The new group takes the first
 * non-empty TabLabel from the caller's groups and goes before or after them depending on
 * placeFirst.
 */
using System.Collections.Generic;
using NorveDex.Platform.Contracts;

namespace NorveDex.HostAbstraction.Management
{
    /// <summary>内置「管理」分组（ToolKit 自有命令）＋「功能」分离按钮。
    /// 分离按钮直接执行总览，可展开环境自检/直达官网/加载管理/功能调整。
    /// 注册成功返回 true，host 为空、pluginId 为空、无菜单项或注册抛异常返回 false。</summary>
    public static class ManagementButtons
    {
        public const string GroupLabel = "管理";
        /// <summary>分离按钮的标题与 Id：内置功能统一归入该按钮的菜单。</summary>
        public const string SplitLabel = "功能";
        public const string SplitId = "Mgm_Func";
        /// <summary>加载管理与功能调整两个内置命令 Id。</summary>
        public const string LoadControlCommandId = "Mgm_LoadCtl";
        public const string RibbonEditCommandId = "Mgm_RibbonEdit";

        /// <summary>
        /// Uses "diag", "open-web" and "panel" as the diagnose, website and overview command Ids,
        /// and places the management group first.
        /// </summary>
        public static bool Register(IHostProxy host, string pluginId, string pluginName, PluginRibbonRegistry.PluginRibbonGroup[] groups)
        {
            // 默认命令 Id：环境自检 / 直达官网 / 功能总览
            return Register(host, pluginId, pluginName, groups, "diag", "open-web", "panel");
        }

        public static bool Register(IHostProxy host, string pluginId, string pluginName, PluginRibbonRegistry.PluginRibbonGroup[] groups, string diagnoseCommandId, string websiteCommandId, string overviewCommandId, bool placeFirst = true)
        {
            // Returns false without calling the host when the host is missing or the plugin Id is
            // blank.
            if (host == null || string.IsNullOrWhiteSpace(pluginId)) return false;
            try
            {
                // 菜单项各自携带业务命令 Id，统一回调 OnPluginCommand；命令 Id 为空的项不加入。
                var mgmt = new List<RibbonButton>(5);
                // The menu order is fixed as diagnose, website, overview, load control, ribbon
                // edit; any of the first three drop out when their Id is blank.
                AddMenuItem(mgmt, "Mgm_Diag", "环境自检", "settings", diagnoseCommandId);
                AddMenuItem(mgmt, "Mgm_Web", "直达官网", "website", websiteCommandId);
                AddMenuItem(mgmt, "Mgm_Overview", "功能总览", "list", overviewCommandId);
                AddMenuItem(mgmt, LoadControlCommandId, "加载管理", "download", LoadControlCommandId);
                AddMenuItem(mgmt, RibbonEditCommandId, "功能调整", "settings", RibbonEditCommandId);
                if (mgmt.Count == 0) return false;
                // Clicking the split button itself runs the overview command. If overviewCommandId
                // is empty it falls back to the first remaining menu item's Tag, e.g. "diag" when
                // only the overview Id is blank, and then to LoadControlCommandId.
                var splitBtn = new RibbonButton
                {
                    Id = SplitId,
                    Label = SplitLabel,
                    Tag = string.IsNullOrEmpty(overviewCommandId) ? (mgmt[0].Tag ?? LoadControlCommandId) : overviewCommandId,
                    Image = "list",
                    OnAction = "OnPluginCommand",
                    Size = "large",
                    ButtonType = "splitButton",
                    Enabled = true,
                    Visible = true,
                    MenuItems = mgmt.ToArray()
                };
                var grp = new PluginRibbonRegistry.PluginRibbonGroup
                {
                    PluginId = pluginId,
                    GroupLabel = GroupLabel,
                    Buttons = new[] { splitBtn }
                };
                // The loop ends at the first group with a non-empty TabLabel; if there is none,
                // the management group's TabLabel is left unset.
                if (groups != null)
                    foreach (var g in groups)
                        if (g != null && !string.IsNullOrEmpty(g.TabLabel))
                        {
                            grp.TabLabel = g.TabLabel;
                            break;
                        }
                List<PluginRibbonRegistry.PluginRibbonGroup> all = new List<PluginRibbonRegistry.PluginRibbonGroup>(1 + (groups == null ? 0 : groups.Length));
                // With groups [A, B], placeFirst=true registers [Mgmt, A, B] and false registers
                // [A, B, Mgmt]; null entries in groups are skipped.
                if (placeFirst) all.Add(grp);
                if (groups != null)
                    foreach (var g in groups) if (g != null) all.Add(g);
                if (!placeFirst) all.Add(grp);
                // The whole list is passed in one call, and an exception from the host is caught
                // below and reported as false.
                host.RegisterPluginRibbonGroups(pluginId, all.ToArray());
                return true;
            }
            catch { return false; }
        }

        private static void AddMenuItem(List<RibbonButton> menu, string id, string label, string image, string commandId)
        {
            if (string.IsNullOrWhiteSpace(commandId)) return;
            // Menu items get a null Size, unlike the split button's "large".
            menu.Add(new RibbonButton { Id = id, Label = label, Tag = commandId, Image = image, OnAction = "OnPluginCommand", Size = null, Enabled = true, Visible = true });
        }
    }
}
