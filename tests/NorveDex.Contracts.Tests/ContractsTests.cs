/*
 * Exercises the platform contracts on their own. Theme settings and permission info round-trip
 * through JSON and degrade on bad input, and a plugin context lays out its folder tree under a
 * root. The static ribbon registry resolves buttons, menu items and groups by plugin id and
 * command tag, both before and after unregistering.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NorveDex.Platform.Contracts;
using Xunit;

namespace NorveDex.Contracts.Tests
{
    public class ContractsTests
    {
        [Fact]
        public void ThemeSettingsRoundTripThroughJson()
        {
            // Changes two fields away from the preset, so the round trip has to carry values the
            // preset alone would not supply.
            var dark = ThemeSettings.CreatePreset("dark");
            dark.FontSizeLevel = "large";
            dark.IsCustomized = true;

            var back = ThemeSettings.FromJson(dark.ToJson());

            Assert.Equal(dark.Name, back.Name);
            Assert.Equal(dark.WindowBack, back.WindowBack);
            Assert.Equal(dark.HeaderTo, back.HeaderTo);
            Assert.Equal("large", back.FontSizeLevel);
            Assert.True(back.IsCustomized);
            // Malformed JSON yields null instead of throwing, so callers must check for null.
            Assert.Null(ThemeSettings.FromJson("{ not json"));
        }

        [Fact]
        public void PermissionJsonRoundTripKeepsLevelDatesAndFlags()
        {
            var p = PermissionInfo.FromJson(
                "{\"pluginId\":\"p1\",\"level\":\"standard\",\"startDate\":\"2020-01-01\",\"endDate\":\"2020-12-31\",\"capabilityFlags\":[\"export\",\"ai\"]}");
            Assert.Equal("p1", p.PluginId);
            Assert.Equal(new DateTime(2020, 12, 31), p.EndDate);
            Assert.Equal(new[] { "export", "ai" }, p.CapabilityFlags.ToArray());
            // The end date lies in 2020, which is past, so a standard level with it is not valid.
            Assert.False(p.IsValid); // expired standard licence

            var back = PermissionInfo.FromJson(p.ToJson());
            Assert.Equal("standard", back.Level);
            Assert.True(back.HasEndDate);
            Assert.Equal(p.CapabilityFlags, back.CapabilityFlags);

            // Null dates mean there is no end date, and premium without an end date counts as
            // valid.
            var open = PermissionInfo.FromJson("{\"pluginId\":\"p1\",\"level\":\"premium\",\"startDate\":null,\"endDate\":null}");
            Assert.False(open.HasEndDate);
            Assert.True(open.IsValid);
            // An unknown level such as gold is not valid, and truncated JSON falls back to the
            // trial level instead of failing.
            Assert.False(PermissionInfo.FromJson("{\"level\":\"gold\"}").IsValid);
            Assert.Equal("trial", PermissionInfo.FromJson("{\"level\":").Level);
        }

        [Fact]
        public void PluginContextCreatesItsFoldersAndRefusesBlankNames()
        {
            string root = Path.Combine(Path.GetTempPath(), "ndx-ctx-" + Guid.NewGuid().ToString("N"));
            // The constructor creates the bin, config, assets, runtime and data folders under the
            // root for this plugin id.
            var ctx = new PluginContext("ctx.test", root);

            foreach (var dir in new[] { ctx.BinDir, ctx.ConfigDir, ctx.AssetsDir, ctx.RuntimeDir, ctx.DataDir })
                Assert.True(Directory.Exists(dir), dir);
            Assert.Equal(Path.Combine(ctx.ConfigDir, "commands.json"), ctx.GetConfigFilePath("commands.json"));
            // A whitespace file name and an empty plugin id both throw ArgumentException.
            Assert.Throws<ArgumentException>(() => ctx.GetAssetFilePath(" "));
            Assert.Throws<ArgumentException>(() => new PluginContext("", root));
            Directory.Delete(ctx.DataDir);
        }

        [Fact]
        public void RibbonRegistryFindsMenuItemsAndUnregisters()
        {
            var menu = new RibbonButton { Id = "m", Tag = "menu", MenuItems = new[] { new RibbonButton { Id = "inner", Tag = "doInner" } } };
            PluginRibbonRegistry.RegisterMany("reg.test", new List<PluginRibbonRegistry.PluginRibbonGroup>
            {
                new PluginRibbonRegistry.PluginRibbonGroup { GroupLabel = "工具", Buttons = new[] { menu } },
                new PluginRibbonRegistry.PluginRibbonGroup { GroupLabel = "空", Buttons = new RibbonButton[0] },
            });

            // Lookup ignores case in both the plugin id and the tag, and it also searches items
            // nested inside a menu button.
            Assert.Equal("inner", PluginRibbonRegistry.FindButton("REG.TEST", "doinner").Id);
            Assert.True(PluginRibbonRegistry.ContainsCommand("reg.test", "menu"));
            Assert.Equal("工具", PluginRibbonRegistry.FindGroup("reg.test").GroupLabel);

            // Unregister returns true for a known plugin; after that, neither the plugin nor its
            // buttons are found.
            Assert.True(PluginRibbonRegistry.Unregister("reg.test"));
            Assert.False(PluginRibbonRegistry.ContainsPlugin("reg.test"));
            Assert.Null(PluginRibbonRegistry.FindButton("reg.test", "doInner"));
        }
    }
}
