/*
 * Tests ThemeSettingsManager's theme persistence and ThemeService's push to subscribed sinks. Both
 * rely on process-wide static state, so results are checked after reloading with Initialize or
 * through the one ThemeService.Default instance. The static constructor redirects the app-data
 * folder before any test runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NorveDex.Platform.Contracts;
using NorveDex.Platform.Contracts.Theme;
using NorveDex.Platform.Theme;
using Xunit;

namespace NorveDex.Platform.Tests
{
    public class ThemeSettingsTests
    {
        // ThemeSettingsManager keeps its files under %AppData%\NorveDex; Mono takes that folder from
        // XDG_CONFIG_HOME, so it is pointed at a temp folder unless a test already did so.
        static ThemeSettingsTests()
        {
            if (!(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") ?? "").StartsWith(Path.GetTempPath()))
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "ndx-appdata-" + Guid.NewGuid().ToString("N")));
        }

        [Fact]
        public void SaveCustomSaveAndResetAreLoadedBackFromDisk()
        {
            // Initialize follows every save, so Current is read back from the stored file.
            Assert.True(ThemeSettingsManager.Save(ThemeSettingsManager.CreatePreset("dark")));
            ThemeSettingsManager.Initialize();
            Assert.Equal("dark", ThemeSettingsManager.Current.Name);

            ThemeSettings custom = ThemeSettingsManager.CreatePreset("dark");
            // SaveCustom is expected to store the theme under the name custom, even though it
            // started from the dark preset, and to keep the changed colour.
            custom.BrandPrimary = unchecked((int)0xFF123456);
            Assert.True(ThemeSettingsManager.SaveCustom(custom));
            ThemeSettingsManager.Initialize();
            Assert.Equal("custom", ThemeSettingsManager.Current.Name);
            Assert.Equal(custom.BrandPrimary, ThemeSettingsManager.Current.BrandPrimary);

            // After ResetToDefault and a reload, Current must satisfy IsDefault.
            ThemeSettingsManager.ResetToDefault();
            ThemeSettingsManager.Initialize();
            Assert.True(ThemeSettingsManager.Current.IsDefault());
        }

        private sealed class Sink : IThemeSink
        {
            public readonly List<string> Names = new List<string>();
            /// <summary>
            /// Records theme names in the order they are pushed.
            /// </summary>
            public void OnThemeChanged(ThemeSettings settings) => Names.Add(settings.Name);
        }

        [Fact]
        public void ThemeServicePushesSavedThemesToSubscribedSinksUntilDisposed()
        {
            var sink = new Sink();
            // Disposing the subscription stops delivery. green-eye, set inside the block, reaches
            // the sink; dark, set after it, does not reach the sink but still becomes current.
            using (ThemeService.Default.Subscribe(sink))
                Assert.True(ThemeService.Default.Set(ThemeSettings.CreatePreset("green-eye")));
            ThemeService.Default.Set(ThemeSettings.CreatePreset("dark"));

            Assert.Equal(new[] { "green-eye" }, sink.Names);
            Assert.Equal("dark", ThemeService.Default.GetCurrent().Name);
        }
    }
}
