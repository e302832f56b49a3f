/*
 * Exercises PluginDllManager on a throwaway plugin folder. It inspects the bin DLLs against
 * plugin.auth and reports the commands each DLL backs. It also saves, resets, exports and imports
 * a user ribbon override. NewManager builds the folder and gives the manager a resolver from
 * plugin id to folder. OverrideGroup reads the outcome back independently: it loads commands.json
 * and applies user.override.json over it.
 */
using System;
using System.IO;
using System.Linq;
using NorveDex.HostAbstraction.Commands;
using NorveDex.Platform.Contracts.Management;
using NorveDex.Platform.Management.Services;
using Xunit;

namespace NorveDex.Platform.Tests
{
    public class ManagementTests
    {
        private const string PluginId = "mg.demo";

        // A plugin folder: bin\ with its own dll and a host dll, the commands file at the path
        // PluginDllManager reads (config\commands.json, literally so on Mono).
        private static PluginDllManager NewManager(out string root)
        {
            // Each call gets a fresh temp parent, so the returned manager's resolver can only
            // reach this one plugin.
            string plugins = Path.Combine(Path.GetTempPath(), "ndx-mgmt-" + Guid.NewGuid().ToString("N"));
            string pluginRoot = root = Path.Combine(plugins, PluginId);
            Directory.CreateDirectory(Path.Combine(root, "bin"));
            Directory.CreateDirectory(Path.Combine(root, "config"));
            // The DLL bytes are arbitrary because only the file names matter. Inspect is expected
            // to list Mg.Tools.dll alone and skip the host Contracts DLL.
            File.WriteAllBytes(Path.Combine(root, "bin", "Mg.Tools.dll"), new byte[] { 1, 2, 3 });
            File.WriteAllBytes(Path.Combine(root, "bin", "NorveDex.Platform.Contracts.dll"), new byte[] { 4 });
            // plugin.auth names Mg.Tools.dll with a signature that cannot verify, which is why
            // Inspect reports the item unverified, with an error, and sets HasErrors.
            File.WriteAllText(Path.Combine(root, "plugin.auth"),
                "{\"v\":2,\"fileName\":\"Mg.Tools.dll\",\"alg\":\"ES256\",\"sig\":\"" + Convert.ToBase64String(new byte[64]) + "\"}");
            File.WriteAllText(Path.Combine(root, @"config\commands.json"),
                "{\"pluginId\":\"mg.demo\",\"commands\":[{\"id\":\"calc\",\"name\":\"计算\",\"assembly\":\"Mg.Tools.dll\"}]}");
            // The id-to-folder lambda is the manager's only route to the folders built above.
            return new PluginDllManager(null, id => Path.Combine(plugins, id));
        }

        private static string OverrideGroup(string root)
        {
            CommandCatalog catalog = CommandCatalog.Load(Path.Combine(root, @"config\commands.json"));
            CommandCatalog.ApplyUserOverrides(catalog, CommandCatalog.LoadUserOverrides(Path.Combine(root, "user.override.json")));
            // Single requires the catalog to hold exactly the calc command. A missing
            // RibbonOverride yields null, which is how a reset shows up.
            return catalog.Commands.Single().RibbonOverride?.Group;
        }

        [Fact]
        public void InspectListsPluginDllsWithTheirRefusedSignatureAndCommands()
        {
            var manager = NewManager(out _);

            DllInspectionResult result = manager.Inspect(PluginId);

            DllInspectionItem item = Assert.Single(result.Items);
            Assert.Equal("Mg.Tools.dll", item.FileName);
            Assert.False(item.Verified);
            Assert.NotEqual("", item.Error);
            Assert.Equal(new[] { "calc" }, item.CommandIds);
            Assert.True(result.HasErrors);
        }

        [Fact]
        public void RibbonOverrideIsSavedResetAndCarriedByAnExportedConfiguration()
        {
            var manager = NewManager(out string root);
            string package = Path.Combine(root, "mg.demo.user.config.json");

            Assert.True(manager.SaveRibbonOverride(PluginId, "calc", new RibbonOverride { Group = "常用", Order = 1 }));
            // An unknown command id is refused instead of being saved.
            Assert.False(manager.SaveRibbonOverride(PluginId, "unknown", new RibbonOverride { Group = "x" }));
            Assert.Equal("常用", OverrideGroup(root));
            // A successful save also writes an audit file, named after the command's assembly,
            // under config\audit.
            Assert.True(File.Exists(Path.Combine(root, @"config\audit", "Mg.Tools.json")));
            Assert.True(manager.ExportConfiguration(PluginId, package));

            Assert.True(manager.ResetToDefault(PluginId));
            Assert.Null(OverrideGroup(root));

            // The exported package is bound to its plugin id. Importing it under another id fails,
            // while importing it for mg.demo restores the group that ResetToDefault removed.
            Assert.False(manager.ImportConfiguration("other.plugin", package));
            Assert.True(manager.ImportConfiguration(PluginId, package));
            Assert.Equal("常用", OverrideGroup(root));
        }
    }
}
