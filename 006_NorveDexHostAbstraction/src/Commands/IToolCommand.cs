using System;
using NorveDex.Platform.Contracts.State;
using NorveDex.Platform.Contracts;

namespace NorveDex.HostAbstraction.Commands
{
    /// <summary>
    /// Environment provided by the host to a plugin tool command.
    /// </summary>
    public interface IToolCommandHost
    {
        /// <summary>
        /// Application is a late-bound host object. DefaultToolCommandHost resolves it once and may
        /// return null.
        /// </summary>
        IHostProxy Host { get; }
        object Application { get; }
        string PluginId { get; }
        string PluginRoot { get; }
        string AssetsDir { get; }
        string RuntimeDir { get; }
        string DbPath { get; }
        void Log(string message);
        IToolStateStore State { get; }
    }

    /// <summary>
    /// A single executable tool action.
    /// </summary>
    public interface IToolCommand
    {
        /// <summary>UI enablement hint.</summary>
        bool CanExecute(IToolCommandHost ctx);

        /// <summary>Run the command; return a status line to show the user.</summary>
        string Execute(IToolCommandHost ctx);
    }
}
