/*
 * Theme contract: callers read, replace, reset or build named theme settings. Sinks register
 * through Subscribe and receive settings in OnThemeChanged.
 */
namespace NorveDex.Platform.Contracts.Theme
{
    public interface IThemeService
    {
        ThemeSettings GetCurrent();
        bool Set(ThemeSettings settings);
        bool ResetToDefault();
        ThemeSettings CreatePreset(string name);
        /// <summary>
        /// Returns a subscription object for the sink passed in.
        /// </summary>
        IThemeSubscription Subscribe(IThemeSink sink);
    }
    public interface IThemeSink
    {
        void OnThemeChanged(ThemeSettings settings);
    }
}
