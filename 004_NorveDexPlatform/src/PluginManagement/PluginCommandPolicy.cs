/*
 * Holds one rule per plugin id in a process-wide dictionary, which Apply replaces whole and Remove
 * drops. It answers whether a given assembly file or command of that plugin may be used. Every
 * read and write locks the dictionary, and ids, file names and commands all compare
 * case-insensitively.
 */
using System;
using System.Collections.Generic;

namespace NorveDex.Platform.PluginManagement
{
    /// <summary>
    /// 每个插件的命令策略（加载时由 LoadManager 依授权能力位 + user.enabled.json 生成）：
    /// 允许的命令集合（null = 不限制）、用户停用的程序集、命令所需能力位。
    /// 没有规则的插件全部命令可用。
    /// </summary>
    public static class PluginCommandPolicy
    {
        private sealed class Rule
        {
            public HashSet<string> Allowed;
            public HashSet<string> DisabledAssemblies;
            public Dictionary<string, string> CommandCapability;
        }

        private static readonly Dictionary<string, Rule> _rules = new Dictionary<string, Rule>(StringComparer.OrdinalIgnoreCase);

        public static void Apply(string pluginId, HashSet<string> allowedOrNull, List<string> disabledAssemblies,
            Dictionary<string, string> commandCapabilityOrNull)
        {
            if (string.IsNullOrEmpty(pluginId)) return;
            // Inputs are copied into new case-insensitive collections, so later changes to the
            // caller's collections do not affect the stored rule.
            var rule = new Rule
            {
                Allowed = allowedOrNull == null ? null : new HashSet<string>(allowedOrNull, StringComparer.OrdinalIgnoreCase),
                DisabledAssemblies = new HashSet<string>(disabledAssemblies ?? new List<string>(), StringComparer.OrdinalIgnoreCase),
                CommandCapability = commandCapabilityOrNull == null ? null
                    : new Dictionary<string, string>(commandCapabilityOrNull, StringComparer.OrdinalIgnoreCase)
            };
            lock (_rules) _rules[pluginId] = rule;
        }

        public static void Remove(string pluginId)
        {
            if (string.IsNullOrEmpty(pluginId)) return;
            lock (_rules) _rules.Remove(pluginId);
        }

        public static bool IsAssemblyDisabled(string pluginId, string fileName)
        {
            if (string.IsNullOrEmpty(pluginId) || string.IsNullOrEmpty(fileName)) return false;
            lock (_rules)
            {
                // A plugin with no rule has no disabled assemblies.
                return _rules.TryGetValue(pluginId, out var rule) && rule.DisabledAssemblies.Contains(fileName);
            }
        }

        public static bool IsCommandEnabled(string pluginId, string commandId)
        {
            // Empty ids count as enabled rather than blocked.
            if (string.IsNullOrEmpty(pluginId) || string.IsNullOrEmpty(commandId)) return true;
            lock (_rules)
            {
                // A null Allowed set means no restriction, but an empty set blocks every command
                // of that plugin.
                if (!_rules.TryGetValue(pluginId, out var rule) || rule.Allowed == null) return true;
                return rule.Allowed.Contains(commandId);
            }
        }
    }
}
