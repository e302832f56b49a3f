/*
 * Loads the sample plugin into its own AppDomain through SamplePluginDomain and checks that its
 * ribbon tab, command-bus command and UDF reach the add-in's host and are gone after unloading.
 * The second test opens the management forms through plugin commands and edits a ribbon label.
 * WithOpenAddIn recreates the sample plugin folder, opens the add-in on an STA thread and takes
 * its private _host by reflection. Each body must unload the plugin before AutoClose runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using ExcelDna.Integration.StandIn;
using NorveDex.Platform.Contracts;
using NorveDex.Platform.Hosting;
using NorveDex.Platform.Management.Forms;
using NorveDex.Platform.PluginManagement;
using NorveDex.Samples;
using Serilog;
using Xunit;

namespace NorveDex.AddIn.Tests
{
    /// <summary>
    /// The sample plugin is refused at the signature check (it stays in force), so these tests
    /// activate it as LoadManager does after the check: its own AppDomain, PluginActivator, the
    /// add-in's real HostImpl, CommandBus.
    /// </summary>
    public class PluginTests
    {
        [Fact]
        public void Sample_plugin_ribbon_command_and_function_reach_the_host_until_unloaded()
        {
            var log = new CaptureSink();
            string withPlugin = null, afterUnload = null;
            object sum = null;
            List<string> udfsAfterUnload = null;
            WithOpenAddIn(log, (addIn, host, ribbon) =>
            {
                var plugin = SamplePluginDomain.Activate(host);
                withPlugin = ribbon.GetCustomUI("Microsoft.Excel.Workbook");
                ribbon.OnPluginCommand(new RibbonControl("Sample_Hello", "sample|hello"));
                // Looked up by name through HostBridge and called with doubles, so the expected
                // result is the boxed double 5.0.
                sum = HostBridge.FindFunction("SAMPLE.ADD").Invoke(new object[] { 2.0, 3.0 });

                // Unloaded inside the body, before AutoClose, so the checks below see the state
                // after unloading.
                plugin.Unload(host);
                afterUnload = ribbon.GetCustomUI("Microsoft.Excel.Workbook");
                udfsAfterUnload = host.GetRegisteredUdfs().Select(kv => kv.Key.Name).ToList();
                // With the plugin unregistered, the command bus returns null for its command.
                Assert.Null(NorveDex.Platform.CommandBus.CommandBus.ExecuteCommand("sample", "hello"));
            });

            // Single fails when the sample tab is missing or appears twice.
            var tab = XDocument.Parse(withPlugin).Descendants().Single(e => e.Name.LocalName == "tab" && (string)e.Attribute("tag") == "sample");
            Assert.Contains(tab.Descendants(), e => (string)e.Attribute("tag") == "sample|hello");
            Assert.Contains(log.Lines, l => l.Contains("OnPluginCommand 完成") && l.Contains("你好（trial）"));
            Assert.Equal(5.0, sum);

            Assert.DoesNotContain(XDocument.Parse(afterUnload).Descendants(), e => (string)e.Attribute("tag") == "sample");
            Assert.DoesNotContain("SAMPLE.ADD", udfsAfterUnload);
        }

        [Fact]
        public void Management_commands_open_the_dll_list_and_a_ribbon_override_rebuilds_the_groups()
        {
            string[] dlls = null;
            string rebuiltLabel = null;
            WithOpenAddIn(new CaptureSink(), (addIn, host, ribbon) =>
            {
                var plugin = SamplePluginDomain.Activate(host);
                // The finally block unloads the plugin even when a form lookup fails, so later
                // tests do not find it still registered.
                try
                {
                    ribbon.OnPluginCommand(new RibbonControl("Mgm_LoadCtl", "sample|Mgm_LoadCtl"));
                    // Single also fails when an earlier test left a second copy of the form open.
                    var dllForm = Application.OpenForms.OfType<DllLoadControlForm>().Single();
                    dlls = Controls<DataGridView>(dllForm).Single().Rows.Cast<DataGridViewRow>()
                        .Select(r => Convert.ToString(r.Cells[0].Value)).ToArray();

                    ribbon.OnPluginCommand(new RibbonControl("Mgm_RibbonEdit", "sample|Mgm_RibbonEdit"));
                    var editForm = Application.OpenForms.OfType<RibbonEditForm>().Single();
                    var grid = Controls<DataGridView>(editForm).Single();
                    // The row whose Tag is "hello" becomes the current row, the one the label edit
                    // applies to.
                    grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Tag == "hello").Cells[0];
                    ((TextBox)typeof(RibbonEditForm).GetField("_editLabel", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(editForm)).Text = "新问候";
                    Controls<Button>(editForm).Single(b => b.Text == "应用并刷新 Ribbon").PerformClick();
                    // `?.` turns a missing button into null, so the equality assertion fails
                    // instead of throwing.
                    rebuiltLabel = PluginRibbonRegistry.FindButton("sample", "hello")?.Label;
                }
                finally { plugin.Unload(host); }
            });

            Assert.Contains(SamplePluginFolder.DllName, dlls);
            Assert.Equal("新问候", rebuiltLabel);
        }

        /// <summary>AutoOpen on a UI thread, hands over the add-in's HostImpl, then AutoClose; log lines go to the sink.</summary>
        private static void WithOpenAddIn(CaptureSink log, Action<AddIn, HostImpl, RibbonUI> body)
        {
            AddInTestEnv.Init();
            var root = Path.Combine(AddInTestEnv.PluginsDir, SamplePluginFolder.PluginId);
            // A leftover folder from an earlier run is deleted, so CreateIn starts from a clean
            // copy.
            if (Directory.Exists(root)) Directory.Delete(root, true);
            SamplePluginFolder.CreateIn(AddInTestEnv.PluginsDir);
            AddInTestEnv.WaitForApiPort();
            AddInTestEnv.UseDefaultTheme();
            var addIn = new AddIn();
            // Hooked up before AutoOpen, so startup log lines reach the sink too.
            AddInTestEnv.CaptureLog(log);
            AddInTestEnv.RunSta(() =>
            {
                addIn.AutoOpen();
                try
                {
                    var host = (HostImpl)typeof(AddIn).GetField("_host", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(addIn);
                    body(addIn, host, new RibbonUI());
                }
                finally { addIn.AutoClose(); }
            });
        }

        /// <summary>
        /// Walks the tree depth-first, yielding nested controls as well as direct children.
        /// </summary>
        private static IEnumerable<T> Controls<T>(Control root) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T t) yield return t;
                foreach (var d in Controls<T>(c)) yield return d;
            }
        }


        /// <summary>The steps LoadManager.LoadPlugin / UnloadPlugin take once a plugin has passed its checks.</summary>
        private sealed class SamplePluginDomain
        {
            private AppDomain _domain;
            private PluginActivator _activator;
            /// <summary>
            /// Only the UDF entries this plugin added, so Unload removes nothing that belongs to
            /// others.
            /// </summary>
            private List<KeyValuePair<UdfMetadata, Delegate>> _udfs;

            public static SamplePluginDomain Activate(HostImpl host)
            {
                var root = Path.Combine(AddInTestEnv.PluginsDir, SamplePluginFolder.PluginId);
                var dll = Path.Combine(root, "bin", SamplePluginFolder.DllName);
                var p = new SamplePluginDomain();
                // ApplicationBase is the plugin's bin folder, so its own assemblies resolve from
                // there inside the new domain.
                p._domain = AppDomain.CreateDomain("Plugin_sample_test", null, new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(dll) });
                PluginDomainResolver.InstallInto(p._domain, Log.Logger, p._domain.FriendlyName);
                p._activator = PluginActivator.Create(p._domain);
                p._activator.Activate(dll, "NorveDex.Samples.SamplePlugin");
                p._activator.Boot(SamplePluginFolder.PluginId, root, new PermissionInfo { PluginId = SamplePluginFolder.PluginId, Level = "trial" });
                // The count is taken before registering, and Skip(before) then keeps just the new
                // entries. This relies on GetRegisteredUdfs listing them at the end.
                int before = host.GetRegisteredUdfs().Count;
                p._activator.RegisterFunctions(host);
                p._udfs = host.GetRegisteredUdfs().Skip(before).ToList();
                p._activator.RegisterRibbon(host);
                p._activator.RegisterTaskPane(host);
                // Copied to a local, so the command-bus lambda captures the activator rather than
                // the whole wrapper.
                var activator = p._activator;
                NorveDex.Platform.CommandBus.CommandBus.Register(SamplePluginFolder.PluginId, id => activator.ExecuteCommand(id));
                return p;
            }

            public void Unload(HostImpl host)
            {
                // The command bus entry goes first, so no command reaches the activator while its
                // domain is torn down.
                NorveDex.Platform.CommandBus.CommandBus.Unregister(SamplePluginFolder.PluginId);
                host.RemoveUdfs(_udfs);
                _activator.Unload();
                AppDomain.Unload(_domain);
                PluginRibbonRegistry.Unregister(SamplePluginFolder.PluginId);
            }
        }
    }
}
