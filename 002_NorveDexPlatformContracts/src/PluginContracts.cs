/*
 * Plugin lifecycle contracts: the context describes a plugin's folder layout, and a plugin
 * implements hooks for install, load, start, host-ready, stop, unload and upgrade. The
 * registration hooks each receive the host proxy, and commands run by id, returning a string. A
 * four-level log severity enum is also declared.
 */
using System;

namespace NorveDex.Platform.Contracts
{
    public interface IPluginContext
    {
        string PluginId { get; }
        string PluginRoot { get; }
        string BinDir { get; }
        string ConfigDir { get; }
        string LicenseDir { get; }
        string AssetsDir { get; }
        string RuntimeDir { get; }
        string LogsDir { get; }
        string CacheDir { get; }
        string TempDir { get; }
        string DbDir { get; }
        string DataRoot { get; }
        string DataDir { get; }
        /// <summary>
        /// Each of these three methods turns a file name into a path string.
        /// </summary>
        string GetConfigFilePath(string name);
        string GetAssetFilePath(string name);
        string GetRuntimeFilePath(string name);
    }

    public interface IPluginContract
    {
        string PluginId { get; }
        string Name { get; }
        string Version { get; }
        void OnInstall();
        void OnLoad(IPluginContext context);
        void OnStop();
        void OnUnload();
        void RegisterFunctions(IHostProxy host);
        void RegisterRibbon(IHostProxy host);
        void RegisterTaskPane(IHostProxy host);
        void SetPermission(PermissionInfo permission);
        void OnStart();
        void OnHostReady();
        /// <summary>
        /// Returns a string per command id, like ICommandHandler.Execute and ICommandRunner.Run.
        /// </summary>
        string ExecuteCommand(string commandId);
        void OnUpgrade();
    }

    /// <summary>
    /// Enum members number from zero, so Debug is 0 and Error is 3.
    /// </summary>
    public enum LogLevel { Debug, Information, Warning, Error }
}
