using System;

namespace NorveDex.Platform.Contracts.Theme
{
    /// <summary>Handle returned by IThemeService.Subscribe; Dispose stops the pushes to the sink.</summary>
    public interface IThemeSubscription : IDisposable
    {
    }
}
