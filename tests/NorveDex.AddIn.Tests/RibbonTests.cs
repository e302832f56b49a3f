/*
 * Checks the ribbon on an STA thread. The custom UI XML it returns for a workbook host must name
 * OnLoad as its load callback and hold every host button tag. The About button must raise one
 * dialog, and a plugin command with a malformed tag must raise a second one.
 */
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace NorveDex.AddIn.Tests
{
    public class RibbonTests
    {
        [Fact]
        public void GetCustomUI_holds_the_host_buttons_and_about_opens_its_dialog()
        {
            var ribbon = new RibbonUI();
            string xml = null;
            var dialogs = AddInTestEnv.RunSta(() =>
            {
                xml = ribbon.GetCustomUI("Microsoft.Excel.Workbook");
                ribbon.OnButtonAction(new RibbonControl("BtnAbout", "about"));
                ribbon.OnPluginCommand(new RibbonControl("Broken", "no-separator"));
            });

            var doc = XDocument.Parse(xml);
            Assert.Equal("OnLoad", (string)doc.Root.Attribute("onLoad"));
            var tags = doc.Descendants().Where(e => e.Name.LocalName == "button").Select(e => (string)e.Attribute("tag")).ToList();
            foreach (var tag in new[] { "market", "login", "logout", "update", "license", "plugin-mgr", "appearance", "ctp", "about" })
                Assert.Contains(tag, tags);

            // Exactly two dialogs are expected: the first from the About button and the second
            // from the malformed plugin tag, so the order of the two calls above matters.
            Assert.Equal(2, dialogs.Count);
            Assert.Contains("关于", dialogs[0]);
            Assert.Contains("插件系统", dialogs[0]);
            // A plugin button whose tag is not pluginId|commandId is reported, not run.
            Assert.Contains("插件按钮异常", dialogs[1]);
        }
    }
}
