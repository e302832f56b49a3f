/*
 * Per-tool state contract: string key-value settings, string parameters scoped to a command id,
 * and a run log written as command id, status and message and read back through Recent with a
 * count.
 */
using System.Collections.Generic;

namespace NorveDex.Platform.Contracts.State
{
    public interface IToolStateStore
    {
        string DbPath { get; }
        string Get(string key);
        void Set(string key, string value);
        void Log(string commandId, string status, string message);
        IReadOnlyList<ToolRunLogDto> Recent(int count);
        /// <summary>
        /// Parameters are addressed by command id plus key, so one key can hold a different value
        /// for each command.
        /// </summary>
        string GetParam(string commandId, string key);
        void SetParam(string commandId, string key, string value);
    }
}
