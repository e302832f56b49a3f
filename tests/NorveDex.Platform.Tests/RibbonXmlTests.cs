/*
 * Checks how plugin ribbon groups become host ribbon XML. PluginRibbonRegistry holds groups per
 * plugin id in static shared state, and UIManager merges them into the host's CustomUI14.xml
 * resource. RibbonCleaner then rewrites that XML, and RibbonButtons turns a CommandCatalog into
 * groups. The host XML comes from a dynamically emitted assembly that is loaded once per process.
 * Every test that registers groups unregisters them in finally, so later tests see a clean
 * registry.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Xml.Linq;
using NorveDex.HostAbstraction.Commands;
using NorveDex.Platform.Contracts;
using NorveDex.Platform.Ribbon;
using Xunit;

namespace NorveDex.Platform.Tests
{
    public class RibbonXmlTests
    {
        /// <summary>
        /// Guards _hostLoaded, so concurrent callers emit and load the assembly only once; a second
        /// load would add another assembly carrying the same resource.
        /// </summary>
        private static readonly object Sync = new object();
        private static bool _hostLoaded;

        // Stands in for the add-in's embedded CustomUI14.xml: a loaded assembly carrying the resource.
        private static void LoadHostXmlStandIn()
        {
            lock (Sync)
            {
                if (_hostLoaded) return;
                const string xml = "<customUI xmlns=\"http://schemas.microsoft.com/office/2009/07/customui\" onLoad=\"OnLoad\">" +
                    "<ribbon><tabs><tab id=\"NorveDexTab\" label=\"深爱\"><group id=\"MainGroup\" label=\"主功能\">" +
                    "<button id=\"BtnAbout\" tag=\"about\" label=\"关于\" onAction=\"OnButtonAction\" /></group></tab></tabs></ribbon></customUI>";
                string dir = Path.Combine(Path.GetTempPath(), "ndx-host-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                var name = new AssemblyName("RibbonHostStandIn");
                // With Save access the assembly is written to dir. LoadFrom then brings it into
                // the AppDomain along with its manifest resource.
                var builder = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, dir);
                // The resource must be named CustomUI14.xml. Its XML holds a single tab,
                // NorveDexTab, which later assertions expect to receive the public-func group.
                builder.DefineDynamicModule(name.Name, name.Name + ".dll")
                    .DefineManifestResource("CustomUI14.xml", new MemoryStream(Encoding.UTF8.GetBytes(xml)), ResourceAttributes.Public);
                builder.Save(name.Name + ".dll");
                Assembly.LoadFrom(Path.Combine(dir, name.Name + ".dll"));
                _hostLoaded = true;
            }
        }

        /// <summary>
        /// Tag equals Id, so assertions can identify buttons by tag.
        /// </summary>
        private static RibbonButton Button(string id, string label) => new RibbonButton { Id = id, Label = label, Tag = id };

        [Fact]
        public void BuildRibbonAndBuildExcelRibbonMergeRegisteredGroupsIntoValidHostXml()
        {
            LoadHostXmlStandIn();
            string plugins = Path.Combine(Path.GetTempPath(), "ndx-ribbon-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(plugins, "rx.demo"));
            // Both groups carry TabLabel 演示, so they are expected in one tab whose id is built
            // from the plugin id with dots turned into underscores. For example, rx.demo becomes
            // PluginTab_rx_demo, with the groups kept in registration order.
            PluginRibbonRegistry.RegisterMany("rx.demo", new[]
            {
                new PluginRibbonRegistry.PluginRibbonGroup { GroupLabel = "导入", TabLabel = "演示", Buttons = new[] { Button("imp", "导入") } },
                new PluginRibbonRegistry.PluginRibbonGroup { GroupLabel = "导出", TabLabel = "演示", Buttons = new[] { Button("exp", "导出") } }
            });
            // Neither public-func nor rx.gone has a plugin folder. The public-func group is still
            // expected inside NorveDexTab, while rx.gone must not appear at all.
            PluginRibbonRegistry.Register("public-func", "公共函数", new[] { Button("fx", "函数") });
            PluginRibbonRegistry.Register("rx.gone", "未安装", new[] { Button("gone", "无") });
            try
            {
                // Both builders must pass the same checks, and each one leaves its own cache file
                // in the plugins folder.
                foreach (string xml in new[] { new UIManager().BuildRibbon(plugins), new UIManager(null, "excel").BuildExcelRibbon(plugins) })
                {
                    XDocument doc = XDocument.Parse(xml);
                    XElement[] tabs = doc.Descendants().Where(e => e.Name.LocalName == "tab").ToArray();
                    XElement pluginTab = tabs.Single(t => (string)t.Attribute("id") == "PluginTab_rx_demo");
                    Assert.Equal("演示", (string)pluginTab.Attribute("label"));
                    Assert.Equal(new[] { "导入", "导出" }, pluginTab.Elements().Select(g => (string)g.Attribute("label")));
                    Assert.Contains(tabs.Single(t => (string)t.Attribute("id") == "NorveDexTab").Elements(), g => (string)g.Attribute("tag") == "public-func");
                    // tabLabel exists only as registry data and must not leak into the output.
                    Assert.DoesNotContain(doc.Descendants(), e => e.Attribute("tabLabel") != null);
                    Assert.DoesNotContain(doc.Descendants(), e => (string)e.Attribute("tag") == "rx.gone");

                    // The order is StaticizePluginTabs, then NormalizeSizesAndLabels. The result
                    // starts with an XML declaration, and the plugin tab keeps no getLabel or
                    // getVisible callbacks.
                    string cleaned = RibbonCleaner.NormalizeSizesAndLabels(RibbonCleaner.StaticizePluginTabs(xml));
                    Assert.StartsWith("<?xml", cleaned);
                    XElement cleanTab = XDocument.Parse(cleaned).Descendants().Single(e => (string)e.Attribute("id") == "PluginTab_rx_demo");
                    Assert.DoesNotContain(cleanTab.DescendantsAndSelf(), e => e.Attribute("getLabel") != null || e.Attribute("getVisible") != null);
                }
                Assert.True(File.Exists(Path.Combine(plugins, "ribbon.cache.xml")));
                Assert.True(File.Exists(Path.Combine(plugins, "ribbon.excel.cache.xml")));
            }
            finally
            {
                PluginRibbonRegistry.Unregister("rx.demo");
                PluginRibbonRegistry.Unregister("public-func");
                PluginRibbonRegistry.Unregister("rx.gone");
            }
        }

        [Fact]
        public void BuildRibbonKeepsRegisteredGroupsWhenThePluginsFolderHasNoSubfolders()
        {
            LoadHostXmlStandIn();
            string plugins = Path.Combine(Path.GetTempPath(), "ndx-ribbon-" + Guid.NewGuid().ToString("N"));
            // The plugins folder has no subfolders at all. Unlike rx.gone in the first test, the
            // registered group is still expected in the output.
            Directory.CreateDirectory(plugins);
            PluginRibbonRegistry.Register("rx.flat", "平铺", new[] { Button("flat", "平铺") });
            try
            {
                XDocument doc = XDocument.Parse(new UIManager().BuildRibbon(plugins));
                Assert.Contains(doc.Descendants(), e => (string)e.Attribute("id") == "PluginTab_rx_flat");
            }
            finally
            {
                PluginRibbonRegistry.Unregister("rx.flat");
            }
        }

        [Fact]
        public void StaticizePluginTabsEscapesRegistryLabels()
        {
            // The labels contain &, quotes and angle brackets and come only from the registry, so
            // StaticizePluginTabs has to escape them for the output to parse.
            PluginRibbonRegistry.Register("rx.amp", "导入 & 导出", new[] { new RibbonButton { Id = "go", Label = "\"开始\" & <走>", Tag = "go" } });
            try
            {
                string xml = "<customUI xmlns=\"http://schemas.microsoft.com/office/2009/07/customui\"><ribbon><tabs>" +
                    "<tab id=\"PluginTab_rx_amp\" tag=\"rx.amp\"><group id=\"PluginGroup_rx_amp\"><button id=\"go\" tag=\"rx.amp|go\" /></group></tab>" +
                    "</tabs></ribbon></customUI>";
                XDocument doc = XDocument.Parse(RibbonCleaner.StaticizePluginTabs(xml));
                // The tab and the group both take the registry's group label. The button, whose
                // tag is rx.amp|go, takes the registered button's label.
                Assert.Equal(new[] { "导入 & 导出", "导入 & 导出", "\"开始\" & <走>" },
                    doc.Descendants().Where(e => e.Name.LocalName != "customUI" && e.Attribute("label") != null).Select(e => (string)e.Attribute("label")));
            }
            finally
            {
                PluginRibbonRegistry.Unregister("rx.amp");
            }
        }

        [Fact]
        public void BuildCommandGroupsSortsAGroupHoldingACommandWithoutId()
        {
            string path = Path.Combine(Path.GetTempPath(), "ndx-cmds-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(path, "{\"commands\":[" +
                "{\"id\":\"late\",\"category\":\"工具\",\"ribbonOverride\":{\"order\":2}}," +
                "{\"id\":\"early\",\"category\":\"工具\",\"ribbonOverride\":{\"order\":1}}," +
                "{\"id\":\"gone\",\"category\":\"工具\",\"ribbonOverride\":{\"order\":0}}]}");
            CommandCatalog catalog = CommandCatalog.Load(path);
            // The id is cleared after loading, so BuildCommandGroups sees a command without an id.
            // It must be dropped without breaking the sort, leaving early (order 1) before late
            // (order 2).
            catalog.Commands[2].Id = null;

            var groups = RibbonButtons.BuildCommandGroups("工具箱", null, catalog);

            Assert.Equal(new[] { "early", "late" }, groups.Single().Buttons.Select(b => b.Tag));
        }

        [Fact]
        public void BuildCommandGroupsGroupsACommandCatalog()
        {
            string path = Path.Combine(Path.GetTempPath(), "ndx-cmds-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(path, "{\"pluginId\":\"rx.cmds\",\"commands\":[" +
                "{\"id\":\"sum\",\"name\":\"汇总\",\"assembly\":\"NorveDex.FuncLib.HuiZong.dll\"}," +
                "{\"id\":\"late\",\"name\":\"后\",\"category\":\"工具\",\"ribbonOverride\":{\"order\":2}}," +
                "{\"id\":\"early\",\"name\":\"前\",\"category\":\"工具\",\"ribbonOverride\":{\"order\":1,\"size\":\"small\"}}," +
                "{\"id\":\"off\",\"name\":\"关\",\"category\":\"工具\"}," +
                "{\"id\":\"tree\",\"name\":\"树\",\"ribbonOverride\":{\"group\":\"菜单\"},\"children\":[{\"id\":\"leaf\",\"name\":\"叶\"}]}]}");
            CommandCatalog catalog = CommandCatalog.Load(path);

            // The last argument hides off, so the 工具 group keeps only early and late.
            var groups = RibbonButtons.BuildCommandGroups("工具箱", new[] { Button("panel", "面板") }, catalog,
                null, new[] { "SUM" }, "function", id => id != "off");

            // The named first group comes first, then the category group, then the group named by
            // ribbonOverride.group. Inside 工具, buttons follow ribbonOverride.order, and the small
            // size override carries through to the button.
            Assert.Equal(new[] { "工具箱", "工具", "菜单" }, groups.Select(g => g.GroupLabel));
            Assert.Equal(new[] { "early", "late" }, groups[1].Buttons.Select(b => b.Tag));
            Assert.Equal("small", groups[1].Buttons[0].Size);
            // A command with children becomes a splitButton. Each menu item id is
            // StableCommandButtonId of the child id, and the button takes the image name passed
            // in.
            RibbonButton tree = groups[2].Buttons.Single();
            Assert.Equal("splitButton", tree.ButtonType);
            Assert.Equal(RibbonButtons.StableCommandButtonId("leaf"), tree.MenuItems.Single().Id);
            Assert.Equal("function", tree.Image);
        }
    }
}
