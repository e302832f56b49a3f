using System;
using System.Collections.Generic;
using Serilog;

namespace NorveDex.Platform.CommandBus
{
    /// <summary>
    /// 公共命令总线：插件加载时按 pluginId 登记执行入口，Ribbon（OnPluginCommand）与本地 AI API 经此把命令送到插件域。
    /// 返回插件的结果文本（null = 插件未返回内容）；插件未登记时记警告并返回 null。
    /// </summary>
    public static class CommandBus
    {
        private static readonly Dictionary<string, Func<string, string>> _handlers =
            new Dictionary<string, Func<string, string>>(StringComparer.OrdinalIgnoreCase);

        public static void Register(string pluginId, Func<string, string> handler)
        {
            if (string.IsNullOrEmpty(pluginId) || handler == null) return;
            lock (_handlers) _handlers[pluginId] = handler;
        }

        public static void Unregister(string pluginId)
        {
            if (string.IsNullOrEmpty(pluginId)) return;
            lock (_handlers) _handlers.Remove(pluginId);
        }

        public static string ExecuteCommand(string pluginId, string commandId)
        {
            Func<string, string> handler = null;
            if (!string.IsNullOrEmpty(pluginId))
            {
                lock (_handlers) _handlers.TryGetValue(pluginId, out handler);
            }
            if (handler == null || string.IsNullOrEmpty(commandId))
            {
                Log.Warning("[CommandBus] 插件未加载或命令为空: {Plugin}/{Cmd}", pluginId, commandId);
                return null;
            }
            // 在调用线程上同步执行；插件抛出的异常交给调用方
            return handler(commandId);
        }
    }
}
