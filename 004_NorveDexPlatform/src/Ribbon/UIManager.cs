/*
 * Builds the Office ribbon customUI XML by merging plugin button groups into a host template
 * embedded as a resource ending in CustomUI14.xml. BuildRibbon and BuildExcelRibbon read groups
 * from PluginRibbonRegistry and turn them into XML group elements. They combine these with groups
 * cached on disk from earlier runs, drop groups of plugins with no local folder, and insert the
 * result into the host XML. They then write the group cache and a snapshot of the final XML to the
 * cache directory. When the registry is empty, cached groups can be restored instead, so the
 * ribbon can still show plugin tabs.
 */
using Serilog;
using NorveDex.Platform.Contracts;
using NorveDex.Platform.PluginManagement;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;

namespace NorveDex.Platform.Ribbon
{
    public class UIManager
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Host identifier. Only its comparison with "excel" is used, and that choice picks the
        /// cache and snapshot file names.
        /// </summary>
        private readonly string _hostKey;
        /// <summary>
        /// Compared case-insensitively, so "Excel" and "EXCEL" both select the excel-specific file.
        /// A null or any other key selects the generic name.
        /// </summary>
        public string RibbonCacheFileName =>
            string.Equals(_hostKey, "excel", StringComparison.OrdinalIgnoreCase)
                ? "ribbon.excel.cache.xml"
                : "ribbon.cache.xml";
        /// <summary>
        /// Static, so every instance shares it and the last build in the process sets it. If a
        /// build throws, the catch blocks leave it unchanged.
        /// </summary>
        public static bool LastBuildHadPluginGroups { get; private set; }

        /// <summary>
        /// Only consulted when the registry has no groups. When false, a build falls back to the
        /// bare host XML instead of restoring cached groups.
        /// </summary>
        public bool AllowCacheRestore { get; set; } = true;

        /// <summary>
        /// Holds each non-empty button array passed to AddPluginRibbon, in the order added.
        /// </summary>
        private readonly List<RibbonButton[]> _pluginTabs = new List<RibbonButton[]>();

        /// <summary>
        /// A null logger falls back to the global Serilog logger. A null hostKey gives the generic
        /// cache file names.
        /// </summary>
        public UIManager(ILogger? logger = null, string? hostKey = null)
        {
            _logger = logger ?? Log.Logger;
            _hostKey = hostKey;
        }

        public void AddPluginRibbon(RibbonButton[] buttons)
        {
            // Null or empty arrays are ignored, so every stored entry has at least one button.
            if (buttons == null || buttons.Length == 0)
            {
                _logger.Debug("[UIManager] AddPluginRibbon skipped: empty buttons");
                return;
            }

            // The caller's array is stored as is, not copied. Adding the same array twice stores
            // it twice.
            _pluginTabs.Add(buttons);
            _logger.Information("[UIManager] Plugin ribbon added, button count={Count}", buttons.Length);
        }

        /// <summary>
        /// Chosen by the same "excel" rule as RibbonCacheFileName, so Excel and other hosts keep
        /// separate snapshots in the same directory.
        /// </summary>
        public string RibbonSnapshotFileName =>
            string.Equals(_hostKey, "excel", StringComparison.OrdinalIgnoreCase)
                ? "ribbon.excel.last.xml"
                : "ribbon.last.xml";

        /// <summary>
        /// Overwrites the previous snapshot with the full merged XML. Any I/O failure is logged as
        /// a warning and never thrown, so a build still returns its XML.
        /// </summary>
        public void SaveRibbonSnapshot(string? cacheDir, string mergedXml)
        {
            if (string.IsNullOrEmpty(cacheDir) || string.IsNullOrEmpty(mergedXml)) return;
            try
            {
                if (!Directory.Exists(cacheDir))
                    Directory.CreateDirectory(cacheDir);
                var path = Path.Combine(cacheDir, RibbonSnapshotFileName);
                // UTF8Encoding(false) writes the file without a byte order mark.
                File.WriteAllText(path, mergedXml, new UTF8Encoding(false));
                _logger.Debug("[UIManager] Ribbon 快照已写入: {Path}", path);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "[UIManager] Ribbon 快照写入失败");
            }
        }

        /// <summary>
        /// Writes the given groups as children of a single &lt;groups&gt; root. An empty or null
        /// list returns before touching the file, so an existing cache is kept rather than cleared.
        /// </summary>
        public void SaveRibbonCache(string? cacheDir, IList<XElement> groupElements)
        {
            if (string.IsNullOrEmpty(cacheDir) || groupElements == null || groupElements.Count == 0) return;
            try
            {
                if (!Directory.Exists(cacheDir))
                    Directory.CreateDirectory(cacheDir);
                var doc = new XElement("groups");
                foreach (var el in groupElements)
                    doc.Add(new XElement(el));
                var path = Path.Combine(cacheDir, RibbonCacheFileName);
                doc.Save(path);
                _logger.Information("[UIManager] Ribbon 分组缓存已写入: {Path} (groups={Count})", path, groupElements.Count);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "[UIManager] Ribbon 分组缓存写入失败");
            }
        }

        /// <summary>
        /// Returns null when the directory is empty, the file is missing, or loading fails. A root
        /// with no children gives an empty list rather than null.
        /// </summary>
        private IList<XElement>? LoadRibbonCache(string? cacheDir)
        {
            if (string.IsNullOrEmpty(cacheDir)) return null;
            try
            {
                var path = Path.Combine(cacheDir, RibbonCacheFileName);
                if (!File.Exists(path)) return null;
                var doc = XDocument.Load(path);
                var list = new List<XElement>();
                foreach (var el in doc.Root.Elements())
                    list.Add(new XElement(el));
                _logger.Information("[UIManager] Ribbon 分组缓存已读取: {Path} (groups={Count})", path, list.Count);
                return list;
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "[UIManager] Ribbon 分组缓存读取失败");
                return null;
            }
        }

        /// <summary>
        /// Refreshes the cache from the current registry without building XML. It follows the same
        /// union step as the builds but does not apply FilterByInstalledPlugins. An empty registry
        /// returns with the cache untouched.
        /// </summary>
        public void SaveRibbonCacheFromRegistry(string? cacheDir)
        {
            try
            {
                var groups = PluginRibbonRegistry.GetGroups();
                if (groups == null || groups.Count == 0) return;
                var hostXml = GetHostXml();
                // The host XML is read only to learn the namespace, so new groups match the
                // namespace the host's tabs use.
                var ns = GetTabNamespace(hostXml);
                var current = BuildGroupElements(ns, groups);
                var cached = LoadRibbonCache(cacheDir);
                var merged = UnionByPluginTag(cached, current);
                SaveRibbonCache(cacheDir, merged);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "[UIManager] 刷新 Ribbon 分组缓存失败");
            }
        }

        /// <summary>
        /// Merges only the given groups into the given XML, with no cache, no filtering and no
        /// files written. On empty input, or if parsing or merging throws, the host XML comes back
        /// unchanged.
        /// </summary>
        public string MergeRibbonXml(string hostXml, IList<PluginRibbonRegistry.PluginRibbonGroup> groups)
        {
            if (string.IsNullOrEmpty(hostXml) || groups == null || groups.Count == 0)
                return hostXml;
            try
            {
                var ns = GetTabNamespace(hostXml);
                var groupElements = BuildGroupElements(ns, groups);
                var merged = MergeGroupElements(hostXml, groupElements);
                _logger.Information("[UIManager] MergeRibbonXml complete, plugin groups merged={Count}", groupElements.Count);
                return merged;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[UIManager] MergeRibbonXml failed, returning host XML");
                return hostXml;
            }
        }

        /// <summary>
        /// Replaces every character that is not a letter, digit or underscore with an underscore,
        /// so "my.plugin-1" becomes "my_plugin_1". char.IsLetterOrDigit is Unicode-aware, so
        /// non-Latin letters are kept. An empty id gets "btn_" plus 8 random hex digits, so it
        /// differs on every call.
        /// </summary>
        private static string SanitizeId(string? id)
        {
            if (string.IsNullOrEmpty(id)) return "btn_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var sb = new StringBuilder(id.Length);
            foreach (char c in id)
                if (char.IsLetterOrDigit(c) || c == '_') sb.Append(c);
                else sb.Append('_');
            return sb.ToString();
        }

        public void ClearPluginRibbons()
        {
            // Empties only the list filled by AddPluginRibbon. The registry and the disk cache are
            // not affected.
            _pluginTabs.Clear();
            _logger.Information("[UIManager] All plugin ribbons cleared");
        }

        /// <summary>
        /// Uses the first embedded resource whose name ends in CustomUI14.xml, looking in this
        /// assembly first and then in the other loaded ones (the add-in embeds it). Returns an
        /// empty string if none is found or reading fails.
        /// </summary>
        private string GetHostXml()
        {
            try
            {
                // This assembly is listed first and may appear again among the loaded ones. That
                // is harmless because the first matching resource returns at once. Dynamic
                // assemblies are skipped because they cannot list manifest resources.
                foreach (var assembly in new[] { typeof(UIManager).Assembly }.Concat(AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)))
                foreach (var r in assembly.GetManifestResourceNames())
                {
                    if (r.EndsWith("CustomUI14.xml", StringComparison.OrdinalIgnoreCase))
                    {
                        using (var stream = assembly.GetManifestResourceStream(r))
                        using (var reader = new StreamReader(stream))
                        {
                            return reader.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "[UIManager] 读取嵌入 CustomUI14.xml 失败");
            }
            return string.Empty;
        }

        /// <summary>
        /// Three outcomes, tried in order: registry groups exist; else cached groups if restore is
        /// allowed; else the bare host XML. On an exception it retries GetHostXml. GetHostXml
        /// already catches its own errors, so the result is then the host XML or an empty string.
        /// </summary>
        public string BuildRibbon(string? ribbonCacheDir = null)
        {
            try
            {
                var hostXml = GetHostXml();
                var groups = PluginRibbonRegistry.GetGroups();
                _logger.Information("[UIManager] BuildRibbon: host len={Len}, plugin groups={Count}", hostXml?.Length ?? 0, groups?.Count ?? 0);

                if (groups != null && groups.Count > 0)
                {
                    var ns = GetTabNamespace(hostXml);
                    var current = BuildGroupElements(ns, groups);
                    // Cached groups are loaded even when the registry has groups. Plugins that did
                    // not register this time keep their tabs, and UnionByPluginTag lets current
                    // groups replace cached ones per plugin.
                    var cached = LoadRibbonCache(ribbonCacheDir);
                    var merged = UnionByPluginTag(cached, current);
                    // Filtering happens before the cache is saved, so groups of plugins without a
                    // folder are dropped from the cache for good.
                    merged = FilterByInstalledPlugins(merged, ribbonCacheDir);
                    // MergeGroupElements strips tabLabel from these very elements, which is why
                    // saving the cache comes after this call.
                    var xml = MergeGroupElements(hostXml, merged);
                    // Can be false even though the registry had groups, when filtering removed all
                    // of them. The empty list then leaves both the XML and the cache file as they
                    // were.
                    LastBuildHadPluginGroups = merged.Count > 0;
                    SaveRibbonCache(ribbonCacheDir, merged);
                    SaveRibbonSnapshot(ribbonCacheDir, xml);
                    _logger.Information("[UIManager] BuildRibbon complete, merged XML length={Length}", xml.Length);
                    return xml;
                }

                // Reached only when the registry has no groups. The cache is filtered but not
                // rewritten here, and the flag is set true even though the caller gets only cached
                // groups.
                if (AllowCacheRestore)
                {
                    var cachedList = LoadRibbonCache(ribbonCacheDir);
                    if (cachedList != null && cachedList.Count > 0)
                    {
                        cachedList = FilterByInstalledPlugins(cachedList, ribbonCacheDir);
                    }
                    if (cachedList != null && cachedList.Count > 0)
                    {
                        var xml = MergeGroupElements(hostXml, cachedList);
                        LastBuildHadPluginGroups = true;
                        SaveRibbonSnapshot(ribbonCacheDir, xml);
                        _logger.Information("[UIManager] BuildRibbon 使用缓存分组, groups={Count}, XML length={Length}", cachedList.Count, xml.Length);
                        return xml;
                    }
                }
                else
                {
                    _logger.Information("[UIManager] BuildRibbon 未登录且 AllowCacheRestore=false，跳过缓存分组还原");
                }

                // Reached when the registry is empty and restore is off, or when no usable cached
                // group survives the filter.
                LastBuildHadPluginGroups = false;
                _logger.Information("[UIManager] BuildRibbon complete（无插件分组）, host XML length={Length}", hostXml?.Length ?? 0);
                return hostXml;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[UIManager] BuildRibbon failed");
                try { return GetHostXml(); }
                catch { return string.Empty; }
            }
        }

        /// <summary>
        /// Same steps and fallbacks as BuildRibbon, differing only in log text. The cache and
        /// snapshot file names still come from the constructor's hostKey, not from which of the two
        /// methods is called.
        /// </summary>
        public string BuildExcelRibbon(string? ribbonCacheDir = null)
        {
            try
            {
                var hostXml = GetHostXml();
                var groups = PluginRibbonRegistry.GetGroups();
                _logger.Information("[UIManager] BuildExcelRibbon: host len={Len}, plugin groups={Count}", hostXml?.Length ?? 0, groups?.Count ?? 0);

                if (groups != null && groups.Count > 0)
                {
                    var ns = GetTabNamespace(hostXml);
                    var current = BuildGroupElements(ns, groups);
                    var cached = LoadRibbonCache(ribbonCacheDir);
                    var merged = UnionByPluginTag(cached, current);
                    merged = FilterByInstalledPlugins(merged, ribbonCacheDir);
                    var xml = MergeGroupElements(hostXml, merged);
                    LastBuildHadPluginGroups = merged.Count > 0;
                    SaveRibbonCache(ribbonCacheDir, merged);
                    SaveRibbonSnapshot(ribbonCacheDir, xml);
                    _logger.Information("[UIManager] BuildExcelRibbon complete, merged XML length={Length}", xml.Length);
                    return xml;
                }

                if (AllowCacheRestore)
                {
                    var cachedList = LoadRibbonCache(ribbonCacheDir);
                    if (cachedList != null && cachedList.Count > 0)
                    {
                        cachedList = FilterByInstalledPlugins(cachedList, ribbonCacheDir);
                    }
                    if (cachedList != null && cachedList.Count > 0)
                    {
                        var xml = MergeGroupElements(hostXml, cachedList);
                        LastBuildHadPluginGroups = true;
                        SaveRibbonSnapshot(ribbonCacheDir, xml);
                        _logger.Information("[UIManager] BuildExcelRibbon 使用缓存分组, groups={Count}, XML length={Length}", cachedList.Count, xml.Length);
                        return xml;
                    }
                }
                else
                {
                    _logger.Information("[UIManager] BuildExcelRibbon 未登录且 AllowCacheRestore=false，跳过缓存分组还原");
                }

                LastBuildHadPluginGroups = false;
                _logger.Information("[UIManager] BuildExcelRibbon complete（无插件分组）, host XML length={Length}", hostXml?.Length ?? 0);
                return hostXml;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[UIManager] BuildExcelRibbon failed");
                try { return GetHostXml(); }
                catch { return string.Empty; }
            }
        }

        /// <summary>
        /// Takes the namespace of the first element named "tab", whatever its id. With no such
        /// element it returns XNamespace.None. Malformed XML makes XDocument.Parse throw, and that
        /// reaches the caller's catch.
        /// </summary>
        private static XNamespace GetTabNamespace(string hostXml)
        {
            if (string.IsNullOrEmpty(hostXml)) return XNamespace.None;
            var hostDoc = XDocument.Parse(hostXml);
            var tabEl = hostDoc.Descendants().FirstOrDefault(e => e.Name.LocalName == "tab");
            return tabEl?.Name.Namespace ?? XNamespace.None;
        }

        /// <summary>
        /// Keeps groups whose tag matches a subdirectory name under pluginBaseDir, compared
        /// case-insensitively. Untagged groups and the host's own "public-func" groups are always
        /// kept. If the directory is missing, has no subdirectories or is unreadable, nothing is
        /// filtered. Callers pass the ribbon cache directory here, so plugins are expected as its
        /// subfolders.
        /// </summary>
        private IList<XElement> FilterByInstalledPlugins(IList<XElement> groupElements, string? pluginBaseDir)
        {
            // Each early return hands back the caller's list unchanged. The filtering path returns
            // a new list.
            if (groupElements == null || groupElements.Count == 0) return groupElements;
            if (string.IsNullOrEmpty(pluginBaseDir) || !Directory.Exists(pluginBaseDir))
                return groupElements;

            HashSet<string> installed;
            try
            {
                installed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var dir in Directory.GetDirectories(pluginBaseDir))
                    installed.Add(Path.GetFileName(dir));
                if (installed.Count == 0) return groupElements;
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "[UIManager] 读取本机已安装插件目录失败，跳过过滤");
                return groupElements;
            }

            var kept = new List<XElement>();
            var dropped = 0;
            foreach (var el in groupElements)
            {
                var tag = GetTag(el);
                // Example: with folders "Sales" and "hr", groups tagged "sales" and "public-func"
                // are kept, while "crm" is dropped and logged.
                if (string.IsNullOrEmpty(tag) || installed.Contains(tag) || string.Equals(tag, "public-func", StringComparison.OrdinalIgnoreCase))
                {
                    kept.Add(el);
                    continue;
                }
                dropped++;
                _logger.Information("[UIManager] 插件 {PluginId} 未安装在本机，跳过其 Ribbon 分组", tag);
            }
            if (dropped > 0)
                _logger.Information("[UIManager] Ribbon 分组过滤：保留 {Kept} 个，跳过 {Dropped} 个未安装插件", kept.Count, dropped);
            return kept;
        }

        /// <summary>
        /// Returns the host XML unchanged unless a tab with id NorveDexTab exists and has a parent.
        /// The "public-func" groups go into that tab. Every other plugin gets one tab per tag,
        /// created on its first group and appended after the existing tabs. Groups without a tag
        /// are skipped.
        /// </summary>
        private static string MergeGroupElements(string hostXml, IList<XElement> groupElements)
        {
            if (string.IsNullOrEmpty(hostXml) || groupElements == null || groupElements.Count == 0)
                return hostXml;

            var hostDoc = XDocument.Parse(hostXml);
            // Matched case-insensitively on the id attribute. Only the first such tab receives the
            // public-func groups, and its parent is where new plugin tabs are appended.
            var tabEl = hostDoc.Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "tab"
                    && string.Equals((string?)e.Attribute("id"), "NorveDexTab", StringComparison.OrdinalIgnoreCase));
            if (tabEl == null) return hostXml;

            var ns = tabEl.Name.Namespace;
            var tabsContainer = tabEl.Parent;
            if (tabsContainer == null) return hostXml;

            foreach (var group in groupElements)
            {
                var pluginId = (string?)group.Attribute("tag") ?? "";
                // Groups built from a registry entry with no PluginId carry an empty tag and are
                // dropped here.
                if (string.IsNullOrEmpty(pluginId)) continue;

                if (string.Equals(pluginId, "public-func", StringComparison.OrdinalIgnoreCase))
                {
                    // A stripped copy goes into the host tab, so its callbacks are removed and its
                    // labels are fixed. The caller's element keeps its attributes.
                    tabEl.Add(StaticizeGroupElement(group));
                    continue;
                }

                // Searches the sibling tabs, including ones created earlier in this loop, so all
                // groups of one plugin land in one tab. A host tab already carrying a matching tag
                // is reused the same way.
                var pluginTab = tabsContainer.Elements(ns + "tab")
                    .FirstOrDefault(t => string.Equals((string?)t.Attribute("tag"), pluginId, StringComparison.OrdinalIgnoreCase));
                if (pluginTab == null)
                {
                    // Label fallback order is the group's tabLabel, then its label, then the
                    // plugin id. Only the first group of a plugin decides its tab label.
                    var tabLabel = (string?)group.Attribute("tabLabel");
                    if (string.IsNullOrEmpty(tabLabel))
                        tabLabel = (string?)group.Attribute("label");
                    if (string.IsNullOrEmpty(tabLabel))
                        tabLabel = pluginId;

                    // Example: plugin "my.plugin" gets tab id "PluginTab_my_plugin". Two plugin
                    // ids that sanitize alike would get the same tab id.
                    pluginTab = new XElement(ns + "tab",
                        new XAttribute("id", "PluginTab_" + SanitizeId(pluginId)),
                        new XAttribute("label", tabLabel),
                        new XAttribute("getLabel", "GetPluginTabLabel"),
                        new XAttribute("getVisible", "GetPluginTabVisible"),
                        new XAttribute("tag", pluginId));
                    tabsContainer.Add(pluginTab);
                }
                // The tabLabel attribute only feeds the tab's label and is not customUI, so it is
                // removed from every group before the copy. This removes it from the caller's
                // element itself. BuildRibbon saves the cache after merging, so the cached copies
                // no longer carry it.
                var groupAttr = group.Attribute("tabLabel");
                if (groupAttr != null) groupAttr.Remove();
                pluginTab.Add(new XElement(group));
            }
            // XDocument.ToString omits the XML declaration and returns the indented document text.
            return hostDoc.ToString();
        }

        /// <summary>
        /// Works on a copy. It removes the dynamic label and visibility callbacks from the group
        /// and from every nested button and group, so the XML text alone fixes what is shown.
        /// onAction is left in place.
        /// </summary>
        private static XElement StaticizeGroupElement(XElement group)
        {
            var el = new XElement(group);
            el.Attribute("tabLabel")?.Remove();
            el.Attribute("getLabel")?.Remove();
            el.Attribute("getVisible")?.Remove();
            if (el.Attribute("label") == null)
                el.SetAttributeValue("label", (string?)el.Attribute("tag") ?? "功能组");
            foreach (var d in el.Descendants().Where(e => e.Name.LocalName == "button" || e.Name.LocalName == "group"))
            {
                d.Attribute("getLabel")?.Remove();
                d.Attribute("getVisible")?.Remove();
                if (d.Attribute("label") == null)
                    d.SetAttributeValue("label", (string?)d.Attribute("tag") ?? d.Name.LocalName);
            }
            return el;
        }

        /// <summary>
        /// Turns each registry group into a customUI group element in namespace ns. Groups with no
        /// buttons, or whose buttons are all hidden or disabled by policy, yield no element.
        /// </summary>
        public IList<XElement> BuildGroupElements(XNamespace ns, IList<PluginRibbonRegistry.PluginRibbonGroup> groups)
        {
            var list = new List<XElement>();
            if (groups == null || groups.Count == 0) return list;
            var pluginIdCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var g in groups)
            {
                if (g == null || g.Buttons == null || g.Buttons.Length == 0) continue;
                var pluginId = g.PluginId ?? "";
                var buttonCount = 0;
                // Counts groups per plugin id, case-insensitively, so one plugin's groups get
                // distinct ids. Example: three groups for "a.b" become PluginGroup_a_b,
                // PluginGroup_a_b_2 and PluginGroup_a_b_3.
                pluginIdCount.TryGetValue(pluginId, out var groupIndex);
                groupIndex++;
                pluginIdCount[pluginId] = groupIndex;
                var groupId = groupIndex <= 1 ? "PluginGroup_" + SanitizeId(pluginId) : "PluginGroup_" + SanitizeId(pluginId) + "_" + groupIndex;
                var groupEl = new XElement(ns + "group",
                    new XAttribute("id", groupId),
                    new XAttribute("label", g.GroupLabel ?? g.PluginId),
                    new XAttribute("tag", pluginId),
                    new XAttribute("getVisible", "GetPluginGroupVisible"));
                // Only a plugin's first group gets the dynamic getLabel callback. Later groups
                // keep their static label.
                if (groupIndex <= 1)
                    groupEl.SetAttributeValue("getLabel", "GetPluginGroupLabel");
                // The tabLabel attribute is read by MergeGroupElements when it creates the
                // plugin's tab, and is then removed.
                if (!string.IsNullOrEmpty(g.TabLabel))
                    groupEl.SetAttributeValue("tabLabel", g.TabLabel);

                foreach (var btn in g.Buttons)
                {
                    if (btn == null || !btn.Visible) continue;
                    // Buttons whose id starts with "Mgm_" bypass the command policy check. Other
                    // buttons are checked only when they have a Tag.
                    var isMgmtPageButton = !string.IsNullOrEmpty(btn.Id) &&
                        btn.Id.StartsWith("Mgm_", StringComparison.OrdinalIgnoreCase);
                    if (!isMgmtPageButton && !string.IsNullOrEmpty(btn.Tag) && !PluginCommandPolicy.IsCommandEnabled(pluginId, btn.Tag))
                    {
                        continue;
                    }
                    buttonCount++;
                    // A split button takes its size on the outer element. Its primary button is
                    // built with inMenu set, so it carries no size of its own. Hidden menu items
                    // are skipped.
                    if (string.Equals(btn.ButtonType, "splitButton", StringComparison.OrdinalIgnoreCase))
                    {
                        var splitEl = new XElement(ns + "splitButton",
                            new XAttribute("id", SanitizeId(btn.Id) + "_split"),
                            new XAttribute("size", NormalizeButtonSize(btn.Size)));
                        var primary = BuildButtonElement(ns, g.PluginId, btn, inMenu: true);
                        splitEl.Add(primary);
                        var menuEl = new XElement(ns + "menu",
                            new XAttribute("id", SanitizeId(btn.Id) + "_mnu"));
                        if (btn.MenuItems != null)
                        {
                            foreach (var mi in btn.MenuItems)
                            {
                                if (mi == null || !mi.Visible) continue;
                                menuEl.Add(BuildButtonElement(ns, g.PluginId, mi, inMenu: true));
                            }
                        }
                        splitEl.Add(menuEl);
                        groupEl.Add(splitEl);
                    }
                    else
                    {
                        groupEl.Add(BuildButtonElement(ns, g.PluginId, btn));
                    }
                }
                // buttonCount counts only the buttons actually emitted. A group whose buttons were
                // all hidden or disabled is not added.
                if (buttonCount > 0)
                    list.Add(groupEl);
            }
            return list;
        }

        /// <summary>
        /// The command is the button's Tag, or its Id when Tag is empty. The tag attribute joins
        /// the plugin id and the command with "|": plugin "sales" and tag "Export" give
        /// "sales|Export".
        /// </summary>
        private static XElement BuildButtonElement(XNamespace ns, string pluginId, RibbonButton btn, bool inMenu = false)
        {
            var command = string.IsNullOrEmpty(btn.Tag) ? btn.Id : btn.Tag;
            var tagValue = pluginId + "|" + command;
            var el = new XElement(ns + "button",
                new XAttribute("id", SanitizeId(btn.Id)),
                new XAttribute("label", btn.Label ?? "按钮"),
                new XAttribute("getLabel", "GetPluginButtonLabel"),
                new XAttribute("onAction", "OnPluginCommand"),
                new XAttribute("tag", tagValue),
                new XAttribute("getVisible", "GetPluginButtonVisible"));
            // Buttons inside split buttons or menus take no size attribute.
            if (!inMenu)
                el.SetAttributeValue("size", NormalizeButtonSize(btn.Size));
            if (!string.IsNullOrEmpty(btn.Image))
                el.SetAttributeValue("image", btn.Image);
            if (!string.IsNullOrEmpty(btn.Tooltip))
                el.SetAttributeValue("screentip", btn.Tooltip);
            // Enabled buttons omit the attribute rather than writing "true".
            if (!btn.Enabled)
                el.SetAttributeValue("enabled", "false");
            return el;
        }

        /// <summary>
        /// Trims and lowercases the value. " Small " becomes "small", while an empty value or any
        /// other value, such as "medium", becomes "large".
        /// </summary>
        private static string NormalizeButtonSize(string? size)
        {
            if (string.IsNullOrEmpty(size)) return "large";
            var s = size.Trim().ToLowerInvariant();
            return s == "large" || s == "small" ? s : "large";
        }

        /// <summary>
        /// If a plugin tag appears in current, all of its cached groups are discarded, so stale
        /// groups it no longer provides disappear. Groups are keyed by id, or by tag when id is
        /// missing, case-insensitively. Elements with neither are dropped. Cached survivors come
        /// first, then current groups. Example: cached A1 and B1 with current B1' and C1 gives A1,
        /// B1', C1.
        /// </summary>
        private static IList<XElement> UnionByPluginTag(IList<XElement>? cached, IList<XElement>? current)
        {
            var currentIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (current != null)
                foreach (var el in current)
                {
                    var id = GetTag(el);
                    if (!string.IsNullOrEmpty(id)) currentIds.Add(id);
                }

            var map = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);
            var order = new List<string>();

            Action<XElement> addOrUpsert = el =>
            {
                if (el == null) return;
                var key = (string?)el.Attribute("id");
                if (string.IsNullOrEmpty(key)) key = GetTag(el);
                if (string.IsNullOrEmpty(key)) return;
                // A repeated key replaces the stored element but keeps the position where the key
                // first appeared.
                if (!map.ContainsKey(key)) order.Add(key);
                map[key] = el;
            };

            if (cached != null)
            {
                foreach (var el in cached)
                {
                    var tag = GetTag(el);
                    if (string.IsNullOrEmpty(tag) || !currentIds.Contains(tag))
                        addOrUpsert(el);
                }
            }
            if (current != null)
                foreach (var el in current)
                    addOrUpsert(el);

            var result = new List<XElement>(order.Count);
            foreach (var key in order)
                result.Add(map[key]);
            return result;
        }

        /// <summary>
        /// Null-safe: a null element or a missing tag attribute gives null.
        /// </summary>
        private static string? GetTag(XElement? el)
        {
            return el?.Attribute("tag")?.Value;
        }
    }
}
