using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Windows.Forms;
using ExcelHost;
using Microsoft.Web.WebView2.WinForms;
using NorveDex.Platform.Contracts;
using Xunit;

namespace NorveDex.AddIn.Tests
{
    /// <summary>Jobs run from the Excel stand-in program: its window, ribbon clicks and formula box.</summary>
    public class ExcelHostTests
    {
        /// <summary>
        /// Opens the host window with its own message loop (the add-in starts when it shows), runs the
        /// script once it has started, then closes it (AutoClose). Returns the modal dialogs' texts.
        /// </summary>
        private static List<string> RunHost(Action<HostForm> script)
        {
            // Set on the STA thread and rethrown, wrapped, on the test thread below, so a failed
            // assertion inside the script fails the test.
            Exception error = null;
            var dialogs = AddInTestEnv.RunSta(() =>
            {
                var host = new HostForm(false);
                // Queued with BeginInvoke instead of run inside Shown, so the script starts only
                // after the Shown event has been handled.
                host.Shown += (s, e) => host.BeginInvoke(new Action(() =>
                {
                    try { script(host); }
                    catch (Exception ex) { error = ex; }
                    finally { host.Close(); }
                }));
                Application.Run(host);
            });
            if (error != null) throw new Exception("host script failed", error);
            return dialogs;
        }

        private static T WaitFor<T>(Func<T> probe) where T : class
        {
            // Polls for up to 15 s, pumping messages so controls the add-in creates later can
            // appear; gives null if the deadline passes.
            var until = DateTime.UtcNow.AddSeconds(15);
            T value;
            while ((value = probe()) == null && DateTime.UtcNow < until) Application.DoEvents();
            return value;
        }

        /// <summary>
        /// Yields every descendant depth first, each parent before its children.
        /// </summary>
        private static IEnumerable<Control> All(Control c)
        {
            foreach (Control child in c.Controls)
            {
                yield return child;
                foreach (var d in All(child)) yield return d;
            }
        }

        [Fact]
        public void Host_shows_the_addin_ribbon_while_the_api_runs_and_closes_the_addin()
        {
            string tab = null;
            List<string> buttons = null;
            HttpStatusCode health = 0;
            RunHost(host =>
            {
                tab = host.Controls.OfType<TabControl>().Single().TabPages[0].Text;
                buttons = host.Ribbon.VisibleLabels.ToList();
                // Asked while the host is still open; the same call after it closes is checked
                // below.
                health = AddInTestEnv.Api("/health", AddInTestEnv.ApiToken()).StatusCode;
            });

            Assert.Equal("深爱", tab);
            Assert.Contains("login=登录", buttons);
            foreach (var tag in new[] { "market", "update", "license", "plugin-mgr", "appearance", "about" })
                Assert.Contains(buttons, b => b.StartsWith(tag + "="));
            // No one has logged in, so the logout button is not among the visible labels.
            Assert.DoesNotContain(buttons, b => b.StartsWith("logout="));
            Assert.Equal(HttpStatusCode.OK, health);
            // After the host has closed, a call without a token throws instead of getting the 401
            // a running API gives, so the listener stopped with the add-in.
            Assert.ThrowsAny<HttpRequestException>(() => AddInTestEnv.Api("/health", null));
            var log = AddInTestEnv.ReadLogs();
            Assert.Contains("=== AddIn.AutoOpen 完成 ===", log);
            Assert.Contains("=== AddIn.AutoClose 完成 ===", log);
        }

        [Fact]
        public void About_shows_host_and_addin_versions()
        {
            // RunCommand echoes the command here; the about box is the only modal dialog the run
            // records.
            var dialogs = RunHost(host => Assert.Equal("click about", host.RunCommand("click about")));

            var about = Assert.Single(dialogs);
            Assert.Contains("16.0", about);
            Assert.Contains("NorveDex v1.0.0", about);
        }

        [Fact]
        public void Formula_box_calls_the_addin_functions_into_the_selected_cell()
        {
            string hello = null, empty = null;
            object cell = null;
            RunHost(host =>
            {
                hello = host.RunCommand("=WpsHello(\"李\")");
                host.RunCommand("select B2");
                // B2 is selected first, so the #VALUE! from the empty name lands in that cell as
                // well as in the echoed result.
                empty = host.RunCommand("=WpsHello(\"\")");
                cell = host.Application.ActiveSheet.Range("B2").Value;
            });

            Assert.Equal("=WpsHello(\"李\") → Hello, 李", hello);
            Assert.Equal("=WpsHello(\"\") → #VALUE!", empty);
            Assert.Equal("#VALUE!", cell);
        }

        [Fact]
        public void Appearance_saves_the_dark_preset_rethemes_open_windows_and_resets()
        {
            string saved = null, reset = null;
            System.Drawing.Color before = default(System.Drawing.Color), after = default(System.Drawing.Color);
            var themeFile = Path.Combine(AddInTestEnv.NorveDexDir, "ui-theme.json");
            RunHost(host =>
            {
                host.RunCommand("click appearance");
                var form = Application.OpenForms.OfType<UiThemeSettingsForm>().Single();
                var combo = (ComboBox)form.Controls.Find("_cboTheme", true).Single();
                // The combo items carry the preset key in a public Key field; reading it by
                // reflection picks dark without depending on its index.
                combo.SelectedItem = combo.Items.Cast<object>().Single(i => (string)i.GetType().GetField("Key").GetValue(i) == "dark");
                // Reading BackColor before and after saving shows that the already open host
                // window took the new theme at once.
                before = host.BackColor;
                Click(form.Controls.Find("_btnSave", true).Single());
                after = host.BackColor;
                saved = File.ReadAllText(themeFile);
                Click(form.Controls.Find("_btnReset", true).Single());
                reset = File.ReadAllText(themeFile);
            });

            Assert.Contains("\"dark\"", saved);
            Assert.NotEqual(before, after);
            // Reset writes the default preset's name, and no dark remains in the file.
            Assert.Contains(ThemeSettings.GetDefault().Name, reset);
            Assert.DoesNotContain("\"dark\"", reset);
        }

        [Fact]
        public void Market_pane_opens_docked_with_the_market_page()
        {
            var settings = Path.Combine(AddInTestEnv.NorveDexDir, "HostSettings.json");
            // Kept and written back in finally, so later tests see the original marketplace URL.
            var original = File.ReadAllText(settings);
            var server = new NorveDex.Stubs.MarketServer.MarketServer(FreePort(), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));
            server.Start();
            var url = server.Url + "/";
            string address = null, text = null;
            bool docked = false, titled = false;
            try
            {
                File.WriteAllText(settings, "{ \"MarketplaceUrl\": \"" + url.TrimEnd('/') + "\" }");
                RunHost(host =>
                {
                    host.RunCommand("click market");
                    // The pane is created after the click returns, so it is polled for.
                    var pane = WaitFor(() => All(host).OfType<CTPControls>().FirstOrDefault());
                    docked = pane != null && pane.Parent.Dock == DockStyle.Right && pane.Parent.Visible;
                    var bar = pane.Controls.Find("_lblTitle", false).Single();
                    titled = bar.Controls.Find("_lblTitleText", false).Any(l => l.Text.Contains("应用市场"))
                        && bar.Controls.Find("_btnRefresh", false).Any(b => bar.ClientRectangle.Contains(b.Bounds));
                    var view = All(pane).OfType<WebView2>().Single();
                    text = WaitFor(() => All(view).OfType<TextBox>().Select(t => t.Text).FirstOrDefault(t => t.Contains("示例插件")));
                    address = view.CoreWebView2.Source;
                });
            }
            finally
            {
                server.Dispose();
                File.WriteAllText(settings, original);
            }

            Assert.True(docked);
            Assert.True(titled);
            Assert.Equal(url + "?from=host", address);
            Assert.Contains("插件市场", text);
        }

        [Fact]
        public void Plugin_manager_lists_the_installed_plugins_commands_and_opens_the_data_centre()
        {
            // 示例插件装进 Plugins 目录；其功能区分组照插件加载时的样子登记（验签拦下的插件不会自己登记）
            var folder = NorveDex.Samples.SamplePluginFolder.CreateIn(AddInTestEnv.PluginsDir);
            PluginRibbonRegistry.Register("sample", "示例", new[] { new RibbonButton { Id = "hello", Label = "问候", Tag = "hello" } });
            List<string> commands = null, dialogs;
            string preview = null, selected = null;
            try
            {
                dialogs = RunHost(host =>
                {
                    host.RunCommand("click plugin-mgr");
                    var form = Application.OpenForms.OfType<PluginManagerForm>().Single();
                    var tree = form.Controls.Find("_treePlugins", true).OfType<TreeView>().Single();
                    var plugin = tree.Nodes.Cast<TreeNode>().Single(n => (string)n.Tag == "sample");
                    // Command nodes sit two levels down (plugin, then group, then command), so the
                    // grandchildren are flattened.
                    commands = plugin.Nodes.Cast<TreeNode>().SelectMany(c => c.Nodes.Cast<TreeNode>()).Select(n => n.Text).ToList();
                    tree.SelectedNode = plugin.Nodes[0].Nodes[0];
                    selected = tree.SelectedNode.Text;
                    preview = AddInTestEnv.AllText(All(form).OfType<RibbonPreviewPanel>().Single());
                    // Pressing 数据导出中心 is expected to raise exactly one modal dialog, which is
                    // checked below.
                    Click(All(form).Single(c => c.Text == "数据导出中心"));
                });
            }
            finally
            {
                // Undone in finally so the registration and the sample folder do not leak into
                // other tests.
                PluginRibbonRegistry.Unregister("sample");
                Directory.Delete(folder, true);
            }

            Assert.Equal(new[] { "问候", "加载管理", "功能调整" }.OrderBy(x => x), commands.OrderBy(x => x));
            Assert.Contains(selected, preview);
            Assert.Single(dialogs);
        }

        /// <summary>
        /// Raises Click by invoking the protected OnClick, so handlers run on any control without a
        /// real mouse press.
        /// </summary>
        private static void Click(Control c)
        {
            typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(c, new object[] { EventArgs.Empty });
        }

        /// <summary>
        /// Binding port 0 lets the system pick a free port, which is read and then released for the
        /// market server.
        /// </summary>
        private static int FreePort()
        {
            var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
