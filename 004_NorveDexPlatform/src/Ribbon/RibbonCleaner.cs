/*
 * Post-processes Office ribbon XML in two text-based passes and supplies a fixed fallback ribbon.
 * NormalizeSizesAndLabels turns regular and medium sizes into large. It drops a static label that
 * comes before getLabel in the same tag, and it prepends an XML declaration when none is present.
 * StaticizePluginTabs rewrites each PluginTab_ tab, removing the plugin getLabel/getVisible
 * callback attributes from the tab, its PluginGroup_ groups and its buttons, and inserting static
 * labels looked up in PluginRibbonRegistry. Both use regular expressions and string replacement
 * rather than an XML parser, and each writes a copy of its result to the AppData plugin folder
 * when that folder exists.
 */
using System;
using NorveDex.Platform.Contracts;
using System.Text.RegularExpressions;

namespace NorveDex.Platform.Ribbon
{
    /// <summary>
    /// Ribbon XML 清理工具：统一按钮尺寸、去除与动态回调冲突的静态属性，并为插件标签填充静态文本。
    /// </summary>
    public static class RibbonCleaner
    {
        /// <summary>
        /// 将按钮尺寸统一为 large，移除与 getLabel 并存的静态 label，并补齐 XML 声明。
        /// </summary>
        public static string NormalizeSizesAndLabels(string xml)
        {
            // Null or empty input is returned as is, so it gets neither a declaration nor a debug
            // copy.
            if (string.IsNullOrEmpty(xml)) return xml;
            // Only the exact double-quoted text size="regular" is replaced; single quotes or
            // spaces around the equals sign are left alone.
            xml = xml.Replace("size=\"regular\"", "size=\"large\"");
            xml = xml.Replace("size=\"medium\"", "size=\"large\"");

            // 移除与 getLabel 同时存在的静态 label 属性，避免两者冲突
            xml = Regex.Replace(xml, @"\s+label=""[^""]*""(?=[^>]*getLabel=)", "");

            // The check ignores leading whitespace and case, so " <?XML ..." already counts as
            // declared; otherwise a UTF-8 declaration plus CRLF is put in front.
            if (!xml.TrimStart().StartsWith("<?xml", StringComparison.OrdinalIgnoreCase))
            {
                xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" + xml;
            }
            
            // 调试输出
            try {
                // The copy is written only if %AppData%\NorveDex\Plugins already exists; it is
                // never created here. Any failure is swallowed, so the returned XML is unaffected.
                string appData = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "NorveDex", "Plugins");
                var dir = new System.IO.DirectoryInfo(appData);
                if (dir.Exists) {
                    System.IO.File.WriteAllText(System.IO.Path.Combine(appData, "ribbon.excel.clean.xml"), xml, new System.Text.UTF8Encoding(false));
                }
            } catch { }

            return xml;
        }

        /// <summary>
        /// 后处理平台 Ribbon XML：移除插件 tab、group、button 上的动态回调属性，
        /// 并从插件注册表填充静态 label。
        /// </summary>
        public static string StaticizePluginTabs(string xml)
        {
            if (string.IsNullOrEmpty(xml)) return xml;

            // 匹配 PluginTab (带 tag="pluginId")
            var tabRegex = new System.Text.RegularExpressions.Regex(
                @"<tab id=""(PluginTab_[^""]+)""([^>]*)>(.*?)</tab>",
                System.Text.RegularExpressions.RegexOptions.Singleline);

            // Only tabs whose first attribute is id and whose id starts with PluginTab_ match; the
            // lazy (.*?) under Singleline spans line breaks and stops at the first </tab>. Group 2
            // holds the remaining attributes, group 3 the body.
            xml = tabRegex.Replace(xml, tabMatch =>
            {
                string tabId = tabMatch.Groups[1].Value;
                string tabAttrs = tabMatch.Groups[2].Value;
                string tabInner = tabMatch.Groups[3].Value;

                // The opening tag is rebuilt from the captures so the attribute edits below touch
                // only this tag, not the body.
                var newTab = "<tab id=\"" + tabId + "\"" + tabAttrs + ">";

                // 1. 处理 Tab 标签
                newTab = newTab.Replace(" getLabel=\"GetPluginTabLabel\"", "");
                // Removal needs the exact text, including the leading space and this callback
                // name; any other callback name is kept.
                newTab = newTab.Replace(" getVisible=\"GetPluginTabVisible\"", "");
                
                string pluginId = null;
                // The plugin id comes from the tab's tag attribute and is reused by the group and
                // button lambdas below; an empty tag="" does not match, leaving pluginId null.
                var tagMatch = System.Text.RegularExpressions.Regex.Match(newTab, @"tag=""([^""]+)""");
                if (tagMatch.Success) {
                    pluginId = tagMatch.Groups[1].Value.Trim();
                }

                // The leading space keeps getLabel=" from counting as an existing label; a tab
                // that already has label="..." keeps it.
                if (newTab.IndexOf(" label=\"", StringComparison.Ordinal) < 0)
                {
                    string finalGroupLabel = pluginId;
                    if (!string.IsNullOrEmpty(pluginId))
                    {
                        // Example: tag="p1" with a registered, non-empty group label yields that
                        // text XML-escaped; with no entry the tab gets label="p1"; with no tag
                        // pluginId is null and the concatenation gives label="".
                        var group = NorveDex.Platform.Contracts.PluginRibbonRegistry.FindGroup(pluginId);
                        if (group != null && !string.IsNullOrEmpty(group.GroupLabel))
                        {
                            finalGroupLabel = System.Security.SecurityElement.Escape(group.GroupLabel);
                        }
                    }
                    // The label is inserted before id by replacing the prefix that the rebuild
                    // above guarantees.
                    newTab = newTab.Replace("<tab id=\"", "<tab label=\"" + finalGroupLabel + "\" id=\"");
                }

                // 2. 处理 Group 标签（从插件注册表动态填充真正 GroupLabel）
                var groupRegex = new System.Text.RegularExpressions.Regex(
                    @"<group id=""(PluginGroup_[^""]+)""([^>]*)/?>");
                // Each PluginGroup_ group in this tab follows the tab's rules, and its label is
                // looked up with the tab's pluginId, not with any tag of its own.
                tabInner = groupRegex.Replace(tabInner, groupMatch =>
                {
                    string groupId = groupMatch.Groups[1].Value;
                    string groupAttrs = groupMatch.Groups[2].Value;
                    
                    // Because [^>]* also takes a trailing slash, a self-closing group's '/' lands
                    // in groupAttrs and the rebuilt tag is written back as self-closing.
                    var newGroup = "<group id=\"" + groupId + "\"" + groupAttrs + ">";
                    if (newGroup.TrimEnd().EndsWith("/>", StringComparison.Ordinal))
                    {
                        newGroup = newGroup.TrimEnd().Remove(newGroup.TrimEnd().Length - 1) + ">";
                    }

                    newGroup = newGroup.Replace(" getLabel=\"GetPluginGroupLabel\"", "");
                    newGroup = newGroup.Replace(" getVisible=\"GetPluginGroupVisible\"", "");
                    
                    if (newGroup.IndexOf(" label=\"", StringComparison.Ordinal) < 0)
                    {
                        string finalGLabel = pluginId;
                        if (!string.IsNullOrEmpty(pluginId))
                        {
                            var group = NorveDex.Platform.Contracts.PluginRibbonRegistry.FindGroup(pluginId);
                            if (group != null && !string.IsNullOrEmpty(group.GroupLabel))
                            {
                                finalGLabel = System.Security.SecurityElement.Escape(group.GroupLabel);
                            }
                        }
                        newGroup = newGroup.Replace("<group id=\"", "<group label=\"" + finalGLabel + "\" id=\"");
                    }
                    
                    return newGroup;
                });

                // 3. 处理 Button 标签（从插件注册表动态填充每个按钮的真正文本）
                var buttonRegex = new System.Text.RegularExpressions.Regex(
                    @"<button id=""([^""]+)""([^>]*)/?>");
                // Matches every button whose first attribute is id inside a plugin tab, whatever
                // the id prefix; buttons outside PluginTab_ tabs are never reached.
                tabInner = buttonRegex.Replace(tabInner, btnMatch =>
                {
                    string btnId = btnMatch.Groups[1].Value;
                    string btnAttrs = btnMatch.Groups[2].Value;
                    
                    var newBtn = "<button id=\"" + btnId + "\"" + btnAttrs + ">";
                    if (newBtn.TrimEnd().EndsWith("/>", StringComparison.Ordinal))
                    {
                        newBtn = newBtn.TrimEnd().Remove(newBtn.TrimEnd().Length - 1) + ">";
                    }

                    newBtn = newBtn.Replace(" getLabel=\"GetPluginButtonLabel\"", "");
                    newBtn = newBtn.Replace(" getVisible=\"GetPluginButtonVisible\"", "");
                    
                    if (newBtn.IndexOf(" label=\"", StringComparison.Ordinal) < 0)
                    {
                        string finalBLabel = btnId;
                        // A button's own tag is expected as pluginId|buttonId and is split at the
                        // first pipe.
                        var tagMatchB = System.Text.RegularExpressions.Regex.Match(newBtn, @"tag=""([^""]+)""");
                        if (tagMatchB.Success)
                        {
                            string innerTag = tagMatchB.Groups[1].Value;
                            int pipe = innerTag.IndexOf('|');
                            // pipe > 0 requires a non-empty plugin part: tag="p1|b2" calls
                            // FindButton("p1", "b2"), while "|b2" or a tag without a pipe leaves
                            // the button id as the label.
                            if (pipe > 0)
                            {
                                string pId = innerTag.Substring(0, pipe);
                                string bId = innerTag.Substring(pipe + 1);
                                var rb = NorveDex.Platform.Contracts.PluginRibbonRegistry.FindButton(pId, bId);
                                if (rb != null && !string.IsNullOrEmpty(rb.Label))
                                {
                                    finalBLabel = System.Security.SecurityElement.Escape(rb.Label);
                                }
                            }
                        }
                        // Unlike the tab and group, the fallback is the button id, which the regex
                        // guarantees is non-empty.
                        newBtn = newBtn.Replace("<button id=\"", "<button label=\"" + finalBLabel + "\" id=\"");
                    }
                    
                    return newBtn;
                });

                return newTab + tabInner + "</tab>";
            });

            // 调试输出
            try
            {
                string appData = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                    "NorveDex", "Plugins");
                // Same conditional debug copy as in NormalizeSizesAndLabels, saved as
                // ribbon.excel.final.xml.
                if (System.IO.Directory.Exists(appData))
                {
                    System.IO.File.WriteAllText(System.IO.Path.Combine(appData, "ribbon.excel.final.xml"),
                        xml, new System.Text.UTF8Encoding(false));
                }
            }
            catch { }

            return xml;
        }

        /// <summary>
        /// Returns a fixed customUI document with one tab placed after the built-in Home tab and no
        /// PluginTab_ tabs, so StaticizePluginTabs would leave it unchanged. Every button passes
        /// its tag to the shared OnButtonAction callback, and only BtnLogout adds a getVisible
        /// callback.
        /// </summary>
        public static string GetExcelFallbackRibbon()
        {
            return @"<?xml version=""1.0"" encoding=""utf-8""?>
<customUI xmlns=""http://schemas.microsoft.com/office/2009/07/customui"" onLoad=""OnLoad"">
  <ribbon>
    <tabs>
      <tab id=""NorveDexTab"" label=""深爱"" insertAfterMso=""TabHome"">
        <group id=""MainGroup"" label=""主功能"">
          <button id=""BtnMarket"" tag=""market"" label=""应用市场"" size=""large"" imageMso=""BrowseSharePoint"" onAction=""OnButtonAction"" />
          <button id=""BtnLogin"" tag=""login"" label=""登录"" screentip=""登录"" size=""large"" imageMso=""HappyFace"" onAction=""OnButtonAction"" />
          <button id=""BtnLogout"" tag=""logout"" label=""登出"" getVisible=""GetLogoutVisible"" size=""large"" imageMso=""CancelRequest"" onAction=""OnButtonAction"" />
          <button id=""BtnUpdate"" tag=""update"" label=""插件管理"" size=""large"" imageMso=""Download"" onAction=""OnButtonAction"" />
          <button id=""BtnLicense"" tag=""license"" label=""权限查询"" size=""large"" imageMso=""ReviewAcceptChange"" onAction=""OnButtonAction"" />
          <button id=""BtnPluginMgr"" tag=""plugin-mgr"" label=""管理控制台"" size=""large"" imageMso=""DesignMode"" onAction=""OnButtonAction"" />
          <button id=""BtnAppearance"" tag=""appearance"" label=""外观设置"" size=""large"" imageMso=""Options"" onAction=""OnButtonAction"" />
        </group>
        <group id=""AboutGroup"" label=""关于"">
          <button id=""BtnAbout"" tag=""about"" label=""关于"" size=""large"" imageMso=""About"" onAction=""OnButtonAction"" />
        </group>
      </tab>
    </tabs>
  </ribbon>
</customUI>";
        }
    }
}
