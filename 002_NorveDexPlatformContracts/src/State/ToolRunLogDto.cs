using System;

namespace NorveDex.Platform.Contracts.State
{
    // —— 工具运行日志（% USERPROFILE%\.norvedex\logs\tool_log.db.tool_run_logs）—— id 是 INTEGER PRIMARY KEY，应用自增
    [Serializable]
    public sealed class ToolRunLogDto
    {
        /// <summary>
        /// Holds the long default 0 until the table's auto-increment assigns the stored value.
        /// </summary>
        public long Id { get; set; }
        public string CommandId { get; set; }
        public string StartedAt { get; set; }
        public string Status { get; set; }    // success / error
        public string Message { get; set; }
    }
}
