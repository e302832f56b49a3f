/*
 * Resolves a command id to a handler in a supplied dictionary and runs it against one shared
 * context. CanRun answers false on any failure. Run reports an unknown id, a refused CanExecute
 * and an Execute exception as returned text.
 */
using System;
using System.Collections.Generic;
using NorveDex.HostAbstraction;
using NorveDex.HostAbstraction.Commands;
using NorveDex.Platform.Contracts.Commands;

namespace NorveDex.HostAbstraction.Commands
{
    /// <summary>Commands layer runner: looks up a handler by id and executes it.</summary>
    public sealed class CommandRunner : ICommandRunner
    {
        private readonly IReadOnlyDictionary<string, ICommandHandler> _handlers;
        private readonly ICommandContext _context;

        public CommandRunner(IReadOnlyDictionary<string, ICommandHandler> handlers, ICommandContext context)
        {
            // A null map is replaced by an empty one, so every lookup then misses instead of
            // throwing.
            _handlers = handlers ?? new Dictionary<string, ICommandHandler>();
            _context = context;
        }

        /// <summary>
        /// Always a fresh empty array; this runner records no warnings.
        /// </summary>
        public IReadOnlyCollection<string> Warnings => new string[0];

        public bool CanRun(string id)
        {
            // A null context makes every command unrunnable. An exception from CanExecute counts
            // as false.
            if (string.IsNullOrEmpty(id) || _context == null) return false;
            // Id matching uses whatever comparer the supplied dictionary was built with.
            if (!_handlers.TryGetValue(id, out var handler) || handler == null) return false;
            try { return handler.CanExecute(_context); }
            catch { return false; }
        }

        public string Run(string id)
        {
            if (string.IsNullOrEmpty(id) || !_handlers.TryGetValue(id, out var handler) || handler == null)
                return ToolCommandBase.BuildPending(null);
            if (!handler.CanExecute(_context))
                return "命令当前不可执行（CanExecute 返回 false）。";
            try
            {
                return handler.Execute(_context);
            }
            catch (Exception ex)
            {
                // The message carries the exception's type name and text, so Execute failures
                // reach the user as a status line.
                return "执行异常：" + ex.GetType().Name + " — " + ex.Message;
            }
        }
    }
}
