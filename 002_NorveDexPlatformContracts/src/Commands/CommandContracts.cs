/*
 * Contracts for plugin commands: a catalog exposes command items, which can nest through their
 * children, and groups them by a string key. Handlers and the runner both offer a check on whether
 * a command can run before running it and return a string result. The context gives a handler the
 * host proxy, the plugin's paths and a log method.
 */
using System.Collections.Generic;

namespace NorveDex.Platform.Contracts.Commands
{
    public interface ICommandCatalog
    {
        string PluginId { get; }
        IReadOnlyList<ICommandItem> Commands { get; }
        IReadOnlyList<string> Warnings { get; }
        /// <summary>
        /// Returns the commands as groupings keyed by a string, one group per distinct key.
        /// </summary>
        IEnumerable<System.Linq.IGrouping<string, ICommandItem>> ByCategory();
    }
    public interface ICommandContext
    {
        IHostProxy Host { get; }
        string PluginId { get; }
        string PluginRoot { get; }
        string AssetsDir { get; }
        string RuntimeDir { get; }
        string DbPath { get; }
        void Log(string message);
    }
    public interface ICommandHandler
    {
        string CommandId { get; }
        bool CanExecute(ICommandContext context);
        /// <summary>
        /// Takes the same kind of context that CanExecute checks and returns its outcome as a
        /// string.
        /// </summary>
        string Execute(ICommandContext context);
    }
    public interface ICommandItem
    {
        string Id { get; }
        string Name { get; }
        string Category { get; }
        string Icon { get; }
        string Type { get; }
        string VbaSource { get; }
        string Status { get; }
        string Notes { get; }
        bool Ribbon { get; }
        bool AiExposed { get; }
        string AiDescription { get; }
        string AiParams { get; }
        string[] VbaModules { get; }
        string[] Depends { get; }
        /// <summary>
        /// Each child is itself an ICommandItem with its own children, so items form a tree.
        /// </summary>
        IReadOnlyList<ICommandItem> Children { get; }
        bool Enabled { get; }
        string Assembly { get; }
        string AssemblyExcel { get; }
        string AssemblyWps { get; }
    }
    public interface ICommandRunner
    {
        IReadOnlyCollection<string> Warnings { get; }
        bool CanRun(string id);
        /// <summary>
        /// Returns a string result for the given id; CanRun with the same id offers a check
        /// beforehand.
        /// </summary>
        string Run(string id);
    }
}
