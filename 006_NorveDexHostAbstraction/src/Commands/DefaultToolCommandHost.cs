/*
 * Supplies one object that serves both as the tool-command host and as the command context. It
 * bundles the host proxy, plugin folder paths, a database path, a logging callback and a state
 * store built over that database.
 */
using System;
using NorveDex.HostAbstraction;
using NorveDex.HostAbstraction.State;
using NorveDex.Platform.Contracts;
using NorveDex.Platform.Contracts.State;

namespace NorveDex.HostAbstraction.Commands
{
    public sealed class DefaultToolCommandHost : IToolCommandHost, NorveDex.Platform.Contracts.Commands.ICommandContext
    {
        private readonly IPluginContext _context;
        private readonly Action<string> _log;
        private object _app;
        private bool _appResolved;

        public DefaultToolCommandHost(IPluginContext context, IHostProxy host, string dbPath, Action<string> log)
        {
            _context = context;
            Host = host;
            DbPath = dbPath;
            _log = log;
            // The state store is created at construction from the same path exposed as DbPath.
            State = new SqliteToolStateStore(dbPath);
        }

        public IHostProxy Host { get; private set; }

        public object Application
        {
            get
            {
                // The application is looked up only on first access, and the result is cached even
                // when null, so a failed lookup is not retried.
                if (!_appResolved)
                {
                    _app = HostChannel.TryGetApplication(Host);
                    _appResolved = true;
                }
                return _app;
            }
        }

        /// <summary>
        /// Each path property falls back to an empty string when no plugin context was given.
        /// </summary>
        public string PluginId => _context?.PluginId ?? string.Empty;

        public string PluginRoot => _context?.PluginRoot ?? string.Empty;

        public string AssetsDir => _context?.AssetsDir ?? string.Empty;

        public string RuntimeDir => _context?.RuntimeDir ?? string.Empty;

        public string DbPath { get; private set; }

        public void Log(string message)
        {
            // A null callback makes logging a no-op, and exceptions thrown by the callback are
            // swallowed so logging cannot break a command.
            try { _log?.Invoke(message); }
            catch { }
        }

        public IToolStateStore State { get; private set; }
    }
}
