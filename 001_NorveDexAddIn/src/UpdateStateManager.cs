using System;
using System.Collections.Generic;
using System.IO;
using Serilog;

namespace NorveDex.AddIn
{
    /// <summary>
    /// 更新状态：上次更新留下、需在下次启动时删除的旧文件清单
    /// （%APPDATA%\NorveDex\runtime\pending-delete.txt，每行一个完整路径）。
    /// </summary>
    internal sealed class UpdateStateManager
    {
        private const string StateFileName = "pending-delete.txt";

        private readonly string _statePath;
        private readonly ILogger _logger;

        public UpdateStateManager(string runtimeDir, ILogger logger)
        {
            _statePath = Path.Combine(runtimeDir, StateFileName);
            _logger = logger ?? Log.Logger;
        }

        internal sealed class UpdateState
        {
            public List<string> PendingFiles { get; } = new List<string>();
        }

        /// <summary>读取状态；文件不存在返回 null</summary>
        public UpdateState Load()
        {
            if (!File.Exists(_statePath)) return null;
            var state = new UpdateState();
            foreach (var line in File.ReadAllLines(_statePath))
            {
                if (!string.IsNullOrWhiteSpace(line)) state.PendingFiles.Add(line.Trim());
            }
            _logger.Information("[UpdateStateManager] 已读取更新状态: {Count} 个待删除文件", state.PendingFiles.Count);
            return state;
        }

        /// <summary>清除状态文件</summary>
        public void Clear()
        {
            if (File.Exists(_statePath)) File.Delete(_statePath);
        }
    }
}
