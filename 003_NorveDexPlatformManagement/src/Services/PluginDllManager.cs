/*
 * Manages a plugin's per-user settings as JSON files under that plugin's root folder: which
 * assemblies are enabled, ribbon overrides for commands, and an audit trail of changes. Inspect
 * merges signature checks of the DLLs in bin, the command catalog and the enabled map into one
 * report. SetEnabled, SaveRibbonOverride, ResetToDefault and ImportConfiguration change the user
 * files, and all JSON writes go through WriteJsonWithRollback, which backs up and re-reads each
 * file. Successful changes from the first three are appended to a per-assembly audit file.
 * RebuildRibbon reloads the catalog with the saved overrides and hands the rebuilt groups to the
 * host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using NorveDex.HostAbstraction.Commands;
using NorveDex.Platform;
using NorveDex.Platform.Contracts;
using NorveDex.Platform.Contracts.Management;
using NorveDex.Platform.Infrastructure;
using PluginRibbonGroup = NorveDex.Platform.Contracts.PluginRibbonRegistry.PluginRibbonGroup;
using NorveDex.Platform.PluginManagement;
using NorveDex.Platform.Ribbon;
using NorveDex.Platform.Security;

namespace NorveDex.Platform.Management.Services
{
    /// <summary>
    /// Holds no mutable state of its own; every call re-resolves the plugin root and re-reads the
    /// files it needs, so the files on disk are the only shared state between calls.
    /// </summary>
    public sealed class PluginDllManager : IPluginDllManager
    {
        /// <summary>
        /// Maps assembly file names to booleans; an assembly with no entry counts as enabled.
        /// </summary>
        private const string UserEnabledFileName = "user.enabled.json";
        /// <summary>
        /// Maps command ids to override objects produced by ToOverrideObject.
        /// </summary>
        private const string UserOverrideFileName = "user.override.json";
        /// <summary>
        /// Relative to the plugin root, like the two user files above.
        /// </summary>
        private const string CommandsJsonRelativePath = @"config\commands.json";
        private const string BinDirName = "bin";
        /// <summary>
        /// Appended to a full path to name its single backup copy, so each file keeps only its
        /// latest backup.
        /// </summary>
        private const string BackupSuffix = ".bak";

        /// <summary>
        /// May be null; RebuildRibbon reaches it only through null-conditional calls.
        /// </summary>
        private readonly IHostProxy _host;
        private readonly Func<string, string> _pluginRootProvider;

        public PluginDllManager(IHostProxy host) : this(host, null) { }

        public PluginDllManager(IHostProxy host, Func<string, string> pluginRootProvider)
        {
            _host = host;
            _pluginRootProvider = pluginRootProvider;
        }

        /// <summary>
        /// A supplied provider replaces the default location entirely. The default is
        /// %AppData%\NorveDex\Plugins\&lt;pluginId&gt;, and a null id resolves to the Plugins
        /// folder itself.
        /// </summary>
        private string PluginRoot(string pluginId)
        {
            if (_pluginRootProvider != null) return _pluginRootProvider(pluginId);
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "NorveDex", "Plugins", pluginId ?? string.Empty);
        }

        /// <summary>
        /// Never throws; any failure comes back as a result with no items and the exception message
        /// as its error text.
        /// </summary>
        public DllInspectionResult Inspect(string pluginId)
        {
            try
            {
                string root = PluginRoot(pluginId);
                string binDir = Path.Combine(root, BinDirName);
                if (!Directory.Exists(binDir))
                    return new DllInspectionResult(pluginId, Array.Empty<DllInspectionItem>(), "插件 bin 目录不存在：" + binDir);

                // Only top-level DLLs are scanned. Names in the host base list are skipped, so a
                // bin holding A.dll and NorveDex.Platform.dll yields the single candidate A.dll.
                List<string> candidates = new List<string>();
                foreach (string f in Directory.GetFiles(binDir, "*.dll", SearchOption.TopDirectoryOnly))
                {
                    string name = Path.GetFileName(f);
                    if (IsHostBase(name)) continue;
                    candidates.Add(f);
                }

                // The verification results, not the candidate list, drive the items below, and
                // null results are skipped.
                DllVerifyResult[] verifyResults = PluginAuthenticator.VerifyAll(candidates, root, null);

                // Keys are the assembly values as written in the catalog, compared
                // case-insensitively; each maps to the ids of commands that name it.
                Dictionary<string, List<string>> commandsByAssembly =
                    new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                CommandCatalog catalog = CommandCatalog.Load(Path.Combine(root, CommandsJsonRelativePath));
                AddAssemblyCommands(commandsByAssembly, catalog.Commands);

                Dictionary<string, bool> userEnabled = LoadUserEnabled(root);

                List<DllInspectionItem> items = new List<DllInspectionItem>(verifyResults.Length);
                foreach (DllVerifyResult r in verifyResults)
                {
                    if (r == null) continue;
                    List<string> cmds;
                    // A DLL that no catalog command names gets an empty command array rather than
                    // null.
                    string[] cmdArr = commandsByAssembly.TryGetValue(r.FileName, out cmds) ? cmds.ToArray() : Array.Empty<string>();
                    bool enabled = UserAssemblyEnabled(userEnabled, r.FileName);
                    items.Add(new DllInspectionItem(r.FileName, r.Verified, r.Error ?? string.Empty, cmdArr, enabled));
                }
                return new DllInspectionResult(pluginId, items.ToArray(), string.Empty);
            }
            catch (Exception ex)
            {
                return new DllInspectionResult(pluginId, Array.Empty<DllInspectionItem>(), ex.Message);
            }
        }

        /// <summary>
        /// Returns false on blank input or any failure. Otherwise the entry is stored under the
        /// assembly's bare file name, so "sub\A.dll" and "A.dll" share the key "A.dll".
        /// </summary>
        public bool SetEnabled(string pluginId, string assembly, bool enabled)
        {
            if (string.IsNullOrWhiteSpace(pluginId) || string.IsNullOrWhiteSpace(assembly)) return false;
            try
            {
                string root = PluginRoot(pluginId);
                string path = Path.Combine(root, UserEnabledFileName);
                Dictionary<string, object> obj = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                if (File.Exists(path))
                {
                    try
                    {
                        // An empty file or a bare null parses to null and starts from the empty map.
                        obj = MiniJson.ParseObject(File.ReadAllText(path)) ?? obj;
                    }
                    catch
                    {
                        // The unreadable file is copied to .bak and the map restarts empty, so
                        // every earlier entry is dropped when the new map is written.
                        Backup(path);
                        obj = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    }
                }
                string fileKey = Path.GetFileName(assembly);
                // The previous value, or null when there was none, becomes the audit record's
                // before value.
                object oldVal = obj.ContainsKey(fileKey) ? obj[fileKey] : null;
                obj[fileKey] = enabled;
                bool ok = WriteJsonWithRollback(path, obj);
                // Nothing is audited when the write fails and is rolled back.
                if (ok) WriteAudit(pluginId, fileKey, "setEnabled", oldVal, enabled);
                return ok;
            }
            catch { return false; }
        }

        /// <summary>
        /// A null value removes the command's override and a non-null value replaces it. Either way
        /// the command must exist in commands.json, as a top-level command or one of its direct
        /// children, or nothing is written and the result is false.
        /// </summary>
        public bool SaveRibbonOverride(string pluginId, string commandId, RibbonOverride value)
        {
            if (string.IsNullOrWhiteSpace(pluginId) || string.IsNullOrWhiteSpace(commandId)) return false;
            try
            {
                string root = PluginRoot(pluginId);
                string catalogPath = Path.Combine(root, CommandsJsonRelativePath);
                if (!File.Exists(catalogPath)) return false;

                CommandCatalog catalog = CommandCatalog.Load(catalogPath);
                if (!CommandExists(catalog, commandId)) return false;

                string overridePath = Path.Combine(root, UserOverrideFileName);
                Dictionary<string, object> overrides = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                if (File.Exists(overridePath))
                {
                    // The parse can return null, which the check after this block turns into an
                    // empty map.
                    try { overrides = MiniJson.ParseObject(File.ReadAllText(overridePath)); }
                    catch
                    {
                        Backup(overridePath);
                        overrides = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    }
                }
                if (overrides == null) overrides = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

                object oldVal = null;
                string existingKey = null;
                // The scan matches the key case-insensitively whatever comparer the parsed
                // dictionary uses, so a stored "Cmd1" is found for "cmd1" and replaced under the
                // caller's spelling.
                foreach (string k in overrides.Keys)
                {
                    if (string.Equals(k, commandId, StringComparison.OrdinalIgnoreCase)) { existingKey = k; break; }
                }
                if (existingKey != null)
                {
                    oldVal = overrides[existingKey];
                    overrides.Remove(existingKey);
                }

                // The audit file is chosen by the command's assembly; when none can be resolved
                // the override is still saved but no audit record is written.
                string affectedAssembly = ResolveAssemblyForCommand(catalog, commandId);

                if (value == null)
                {
                    bool ok = WriteJsonWithRollback(overridePath, overrides);
                    if (ok && affectedAssembly != null) WriteAudit(pluginId, affectedAssembly, "clearOverride", oldVal, null);
                    return ok;
                }
                // An override with no fields set becomes an empty object and is still stored,
                // unlike null, which clears the entry.
                Dictionary<string, object> obj = ToOverrideObject(value);
                overrides[commandId] = obj;
                bool saved = WriteJsonWithRollback(overridePath, overrides);
                if (saved && affectedAssembly != null) WriteAudit(pluginId, affectedAssembly, "setOverride", oldVal, obj);
                return saved;
            }
            catch { return false; }
        }

        /// <summary>
        /// Relative to the plugin root; each audited assembly gets its own JSON file in this
        /// folder.
        /// </summary>
        private const string AuditDirName = @"config\audit";
        private const string AuditResetFileName = "reset.json";
        private const string AuditSchema = "norvedex.audit";
        private const int AuditVersion = 1;

        /// <summary>
        /// Appends one record with action, before, after, local time and the current user name,
        /// then rewrites the whole file through the rollback writer. The file name comes from the
        /// dll id without extension, cleaned by SanitizeDllId, so "My Tool!.dll" is logged to
        /// "MyTool.json"; false when nothing usable is left.
        /// </summary>
        public bool WriteAudit(string pluginId, string dllId, string action, object before, object after)
        {
            if (string.IsNullOrWhiteSpace(pluginId) || string.IsNullOrWhiteSpace(dllId) || string.IsNullOrWhiteSpace(action)) return false;
            try
            {
                string root = PluginRoot(pluginId);
                string fileName = SanitizeDllId(Path.GetFileNameWithoutExtension(dllId));
                if (string.IsNullOrEmpty(fileName)) return false;
                string auditDir = Path.Combine(root, AuditDirName);
                string path = Path.Combine(auditDir, fileName + ".json");
                Dictionary<string, object> audit = ReadAuditFile(path, pluginId);
                // Earlier records are kept only when "records" parsed as an object[]; otherwise
                // the history starts again with this record.
                List<object> records = audit.ContainsKey("records") && audit["records"] is object[]
                    ? new List<object>((object[])audit["records"])
                    : new List<object>();
                Dictionary<string, object> rec = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["action"] = action,
                    ["before"] = before,
                    ["after"] = after,
                    ["time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    ["operator"] = Environment.UserName
                };
                records.Add(rec);
                audit["records"] = records.ToArray();
                return WriteJsonWithRollback(path, audit);
            }
            catch { return false; }
        }

        /// <summary>
        /// Deletes both user files, each after taking a .bak copy, and audits which of them existed
        /// before and after. Deletion errors are swallowed, so an "after" value of true shows a
        /// file that could not be removed. The result is true whatever the audit write returns.
        /// </summary>
        public bool ResetToDefault(string pluginId)
        {
            if (string.IsNullOrWhiteSpace(pluginId)) return false;
            try
            {
                string root = PluginRoot(pluginId);
                Dictionary<string, object> before = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    [UserEnabledFileName] = File.Exists(Path.Combine(root, UserEnabledFileName)),
                    [UserOverrideFileName] = File.Exists(Path.Combine(root, UserOverrideFileName))
                };
                DeleteQuietly(Path.Combine(root, UserEnabledFileName));
                DeleteQuietly(Path.Combine(root, UserOverrideFileName));
                Dictionary<string, object> after = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    [UserEnabledFileName] = File.Exists(Path.Combine(root, UserEnabledFileName)),
                    [UserOverrideFileName] = File.Exists(Path.Combine(root, UserOverrideFileName))
                };
                // The reset record is filed under the name "reset", derived from this constant the
                // same way assembly names are.
                WriteAudit(pluginId, AuditResetFileName, "resetToDefault", before, after);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Does nothing when the file is absent; the backup runs first so a deleted file keeps a
        /// .bak copy.
        /// </summary>
        private static void DeleteQuietly(string path)
        {
            try
            {
                if (!File.Exists(path)) return;
                Backup(path);
                File.Delete(path);
            }
            catch { }
        }

        /// <summary>
        /// A missing file, a null parse result or a parse error all yield a fresh skeleton with
        /// schema, version, plugin id and an empty record list. A file that fails to parse is
        /// copied to .bak first, because the next write overwrites it.
        /// </summary>
        private static Dictionary<string, object> ReadAuditFile(string path, string pluginId)
        {
            Dictionary<string, object> fallback = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["schema"] = AuditSchema,
                ["version"] = AuditVersion,
                ["pluginId"] = pluginId,
                ["records"] = new object[0]
            };
            try
            {
                if (!File.Exists(path)) return fallback;
                Dictionary<string, object> obj = MiniJson.ParseObject(File.ReadAllText(path));
                if (obj == null) return fallback;
                return obj;
            }
            catch
            {
                try { Backup(path); } catch { }
                return fallback;
            }
        }

        /// <summary>
        /// Keeps letters, digits, '.', '-' and '_' and drops every other character; whitespace-only
        /// input or input with nothing left returns null.
        /// </summary>
        private static string SanitizeDllId(string dllId)
        {
            if (string.IsNullOrWhiteSpace(dllId)) return null;
            StringBuilder sb = new StringBuilder();
            foreach (char c in dllId)
            {
                if (char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_') sb.Append(c);
            }
            if (sb.Length <= 0) return null;
            return sb.ToString();
        }

        /// <summary>
        /// Takes the first non-null of Assembly, AssemblyWps and AssemblyExcel in that order and
        /// reduces it to a file name, so "lib\A.dll" gives "A.dll"; a blank value gives null.
        /// </summary>
        private static string ResolveAssemblyForCommand(CommandCatalog catalog, string commandId)
        {
            if (catalog == null || string.IsNullOrEmpty(commandId)) return null;
            CommandItem item = FindCommandItem(catalog, commandId);
            if (item == null) return null;
            string asm = item.Assembly ?? item.AssemblyWps ?? item.AssemblyExcel;
            if (!string.IsNullOrWhiteSpace(asm)) return Path.GetFileName(asm);
            return null;
        }

        /// <summary>
        /// Searches top-level commands and their direct children only, with ids compared
        /// case-insensitively; deeper descendants are not reached.
        /// </summary>
        private static CommandItem FindCommandItem(CommandCatalog catalog, string commandId)
        {
            if (catalog == null || string.IsNullOrEmpty(commandId)) return null;
            foreach (CommandItem c in catalog.Commands)
            {
                if (c == null) continue;
                if (string.Equals(c.Id, commandId, StringComparison.OrdinalIgnoreCase)) return c;
                if (c.Children != null)
                {
                    foreach (CommandItem child in c.Children)
                    {
                        if (child != null && string.Equals(child.Id, commandId, StringComparison.OrdinalIgnoreCase)) return child;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Loads commands.json, applies the saved overrides, then builds new groups around the
        /// label and buttons of the plugin's currently registered group. It returns false when no
        /// groups result or an exception is logged. Once the groups are registered it returns true
        /// even if the live refresh fails, and the log line records whether the refresh happened.
        /// </summary>
        public bool RebuildRibbon(string pluginId)
        {
            if (string.IsNullOrWhiteSpace(pluginId)) return false;
            try
            {
                string root = PluginRoot(pluginId);
                CommandCatalog catalog = CommandCatalog.Load(Path.Combine(root, CommandsJsonRelativePath));
                string overridePath = Path.Combine(root, UserOverrideFileName);
                CommandCatalog.ApplyUserOverrides(catalog, CommandCatalog.LoadUserOverrides(overridePath));

                RibbonButton[] buttons;
                string groupLabel;
                TakeFirstGroupSnapshot(pluginId, out buttons, out groupLabel);

                // Each command's enabled state is decided per id by the command policy at build
                // time, not by the user enabled map.
                PluginRibbonGroup[] rebuilt = RibbonButtons.BuildCommandGroups(
                    groupLabel, buttons, catalog, null, null, "function",
                    delegate(string id) { return PluginCommandPolicy.IsCommandEnabled(pluginId, id); });
                if (rebuilt == null || rebuilt.Length == 0) return false;

                _host?.RegisterPluginRibbonGroups(pluginId, rebuilt);
                bool refreshed = false;
                try { refreshed = _host != null && _host.RefreshRibbon(); } catch { refreshed = false; }
                try
                {
                    _host?.Log(LogLevel.Information, "[Management] Ribbon 编排已重建：" + pluginId
                        + "，groups=" + rebuilt.Length + "，即时刷新="
                        + (refreshed ? "是" : "否（需重启宿主生效）"));
                }
                catch { }
                return true;
            }
            catch (Exception ex)
            {
                try { _host?.Log(LogLevel.Warning, "[Management] Ribbon 重建失败：" + ex.Message); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Only the first registry group belonging to the plugin is read, because the loop breaks
        /// after that match. Buttons stay null when that group has none, and the label falls back
        /// to the plugin id, e.g. "toolA" when the group label is empty.
        /// </summary>
        private static void TakeFirstGroupSnapshot(string pluginId, out RibbonButton[] toolButtons, out string toolGroupLabel)
        {
            toolButtons = null;
            toolGroupLabel = null;
            foreach (PluginRibbonGroup g in PluginRibbonRegistry.GetGroups())
            {
                if (g == null) continue;
                if (!string.Equals(g.PluginId, pluginId, StringComparison.OrdinalIgnoreCase)) continue;
                if (string.IsNullOrEmpty(toolGroupLabel) && !string.IsNullOrEmpty(g.GroupLabel))
                    toolGroupLabel = g.GroupLabel;
                if (toolButtons == null && g.Buttons != null && g.Buttons.Length > 0)
                    toolButtons = g.Buttons;
                break;
            }
            if (string.IsNullOrEmpty(toolGroupLabel)) toolGroupLabel = pluginId ?? string.Empty;
        }

        /// <summary>
        /// Overwrites any earlier .bak. A missing source file or a copy error is ignored, so
        /// callers can back up unconditionally.
        /// </summary>
        private static void Backup(string path)
        {
            try
            {
                File.Copy(path, path + BackupSuffix, true);
            }
            catch { }
        }

        /// <summary>
        /// Copies the .bak over the file only when a backup exists; errors are ignored.
        /// </summary>
        private static void RestoreBackup(string path)
        {
            string bak = path + BackupSuffix;
            try
            {
                if (File.Exists(bak)) File.Copy(bak, path, true);
            }
            catch { }
        }

        /// <summary>
        /// Sequence: back up the current file, serialize, create the folder if needed, write UTF-8
        /// without a BOM, then re-read and parse. A throw at any step, including a re-read that
        /// parses to null, restores the .bak and returns false.
        /// </summary>
        private static bool WriteJsonWithRollback(string path, object value)
        {
            try
            {
                Backup(path);
                string json = MiniJson.Write(value);
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(path, json, new UTF8Encoding(false));
                Dictionary<string, object> reread = MiniJson.ParseObject(File.ReadAllText(path));
                if (reread == null) throw new InvalidOperationException("JSON 校验失败");
                return true;
            }
            catch
            {
                RestoreBackup(path);
                return false;
            }
        }

        /// <summary>
        /// Values that are not booleans are skipped, and a missing or unreadable file gives an
        /// empty map, which leaves every assembly enabled.
        /// </summary>
        private static Dictionary<string, bool> LoadUserEnabled(string pluginRoot)
        {
            Dictionary<string, bool> map = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string path = Path.Combine(pluginRoot, UserEnabledFileName);
                if (!File.Exists(path)) return map;
                Dictionary<string, object> obj = MiniJson.ParseObject(File.ReadAllText(path));
                if (obj == null) return map;
                foreach (KeyValuePair<string, object> kv in obj)
                {
                    if (kv.Value is bool) map[kv.Key] = (bool)kv.Value;
                }
            }
            catch { }
            return map;
        }

        /// <summary>
        /// Only an explicit false disables an assembly. With {"A.dll": false}, A.dll is disabled
        /// and B.dll, which has no entry, is enabled; a null map or empty name also counts as
        /// enabled.
        /// </summary>
        private static bool UserAssemblyEnabled(Dictionary<string, bool> userEnabled, string assemblyFileName)
        {
            if (userEnabled == null || string.IsNullOrEmpty(assemblyFileName)) return true;
            bool v;
            return !userEnabled.TryGetValue(assemblyFileName, out v) || v;
        }

        /// <summary>
        /// Each command and each direct child contributes its id under up to three assembly values,
        /// so one command can be listed for several assemblies.
        /// </summary>
        private static void AddAssemblyCommands(Dictionary<string, List<string>> map, IReadOnlyList<CommandItem> commands)
        {
            if (commands == null) return;
            foreach (CommandItem c in commands)
            {
                if (c == null) continue;
                AddAssemblyCommand(map, c.Assembly, c.Id);
                AddAssemblyCommand(map, c.AssemblyExcel, c.Id);
                AddAssemblyCommand(map, c.AssemblyWps, c.Id);
                if (c.Children != null)
                {
                    foreach (CommandItem child in c.Children)
                    {
                        if (child == null) continue;
                        AddAssemblyCommand(map, child.Assembly, child.Id);
                        AddAssemblyCommand(map, child.AssemblyExcel, child.Id);
                        AddAssemblyCommand(map, child.AssemblyWps, child.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Blank assemblies and empty ids are skipped. Ids are de-duplicated per assembly, so a
        /// command naming A.dll in two assembly fields is listed once under A.dll.
        /// </summary>
        private static void AddAssemblyCommand(Dictionary<string, List<string>> map, string assembly, string commandId)
        {
            if (string.IsNullOrWhiteSpace(assembly) || string.IsNullOrEmpty(commandId)) return;
            List<string> list;
            if (!map.TryGetValue(assembly, out list))
            {
                list = new List<string>();
                map[assembly] = list;
            }
            foreach (string existing in list)
            {
                if (string.Equals(existing, commandId, StringComparison.OrdinalIgnoreCase)) return;
            }
            list.Add(commandId);
        }

        /// <summary>
        /// Host libraries present in a plugin's bin are left out of inspection; names are compared
        /// case-insensitively in IsHostBase.
        /// </summary>
        private static readonly string[] HostBaseAssemblies = new[]
        {
            "NorveDex.Platform.Contracts.dll",
            "NorveDex.Platform.dll",
            "NorveDex.Ui.Framework.dll",
            "NorveDex.Foundation.dll",
        };

        private static bool IsHostBase(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return false;
            foreach (string s in HostBaseAssemblies)
            {
                if (string.Equals(s, fileName, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private static bool CommandExists(CommandCatalog catalog, string commandId)
        {
            if (catalog == null || string.IsNullOrEmpty(commandId)) return false;
            foreach (CommandItem c in catalog.Commands)
            {
                if (c == null) continue;
                if (string.Equals(c.Id, commandId, StringComparison.OrdinalIgnoreCase)) return true;
                if (c.Children != null)
                {
                    foreach (CommandItem child in c.Children)
                    {
                        if (child != null && string.Equals(child.Id, commandId, StringComparison.OrdinalIgnoreCase)) return true;
                    }
                }
            }
            return false;
        }

        private static Dictionary<string, object> FindCommandEntry(object[] commands, string commandId)
        {
            if (commands == null) return null;
            foreach (object o in commands)
            {
                Dictionary<string, object> d = o as Dictionary<string, object>;
                if (d == null) continue;
                if (string.Equals(GetId(d), commandId, StringComparison.OrdinalIgnoreCase)) return d;
                object[] children = d.ContainsKey("children") ? d["children"] as object[] : null;
                if (children != null)
                {
                    foreach (object co in children)
                    {
                        Dictionary<string, object> cd = co as Dictionary<string, object>;
                        if (cd != null && string.Equals(GetId(cd), commandId, StringComparison.OrdinalIgnoreCase)) return cd;
                    }
                }
            }
            return null;
        }

        private static string GetId(Dictionary<string, object> d)
        {
            object o;
            if (!d.TryGetValue("id", out o) || o == null) return string.Empty;
            return Convert.ToString(o);
        }

        /// <summary>
        /// Only fields that carry a value are written, keeping the stored override sparse. Size is
        /// lowercased ("Large" becomes "large"), split is written only when true, and an empty menu
        /// is omitted.
        /// </summary>
        private static Dictionary<string, object> ToOverrideObject(RibbonOverride v)
        {
            Dictionary<string, object> o = new Dictionary<string, object>(StringComparer.Ordinal);
            if (!string.IsNullOrEmpty(v.Group)) o["group"] = v.Group;
            if (!string.IsNullOrEmpty(v.Label)) o["label"] = v.Label;
            if (!string.IsNullOrEmpty(v.Size)) o["size"] = v.Size.ToLowerInvariant();
            if (v.Split) o["split"] = true;
            if (v.Order.HasValue) o["order"] = v.Order.Value;
            if (v.Menu != null && v.Menu.Length > 0)
                o["menu"] = new List<string>(v.Menu);
            if (!string.IsNullOrEmpty(v.Icon)) o["icon"] = v.Icon;
            if (!string.IsNullOrEmpty(v.Tooltip)) o["tooltip"] = v.Tooltip;
            if (v.Visible.HasValue) o["visible"] = v.Visible.Value;
            if (v.Enabled.HasValue) o["enabled"] = v.Enabled.Value;
            return o;
        }

        /// <summary>
        /// Written into every exported package and required to match exactly on import.
        /// </summary>
        private const string ConfigPackageSchema = "norvedex.user-config";
        private const int ConfigPackageVersion = 1;

        /// <summary>
        /// Packages both user files with schema, version and plugin id. A missing or unreadable
        /// user file is exported as an empty object, so both sections are always present.
        /// </summary>
        public bool ExportConfiguration(string pluginId, string exportPath)
        {
            if (string.IsNullOrWhiteSpace(pluginId) || string.IsNullOrWhiteSpace(exportPath)) return false;
            try
            {
                string root = PluginRoot(pluginId);
                string enabledPath = Path.Combine(root, UserEnabledFileName);
                string overridePath = Path.Combine(root, UserOverrideFileName);
                Dictionary<string, object> pkg = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["schema"] = ConfigPackageSchema,
                    ["version"] = ConfigPackageVersion,
                    ["pluginId"] = pluginId,
                    ["userEnabled"] = ReadObjectOrEmpty(enabledPath),
                    ["userOverride"] = ReadObjectOrEmpty(overridePath)
                };
                return WriteJsonWithRollback(exportPath, pkg);
            }
            catch { return false; }
        }

        /// <summary>
        /// The schema must match exactly and the plugin id must match case-insensitively. A
        /// version, when present, must convert to 1, so "1" is accepted and "x" rejects the
        /// package. An absent section is written as an empty object, while a present section that
        /// is not an object rejects the package before anything is written.
        /// </summary>
        public bool ImportConfiguration(string pluginId, string packagePath)
        {
            if (string.IsNullOrWhiteSpace(pluginId) || string.IsNullOrWhiteSpace(packagePath)) return false;
            try
            {
                if (!File.Exists(packagePath)) return false;
                Dictionary<string, object> pkg = MiniJson.ParseObject(File.ReadAllText(packagePath));
                if (pkg == null) return false;
                if (!string.Equals(GetString(pkg, "schema"), ConfigPackageSchema, StringComparison.Ordinal)) return false;
                object ver;
                if (pkg.TryGetValue("version", out ver) && ver != null)
                {
                    int v;
                    try { v = Convert.ToInt32(ver); }
                    catch { return false; }
                    if (v != ConfigPackageVersion) return false;
                }
                string pid = GetString(pkg, "pluginId");
                if (!string.Equals(pid, pluginId, StringComparison.OrdinalIgnoreCase)) return false;
                Dictionary<string, object> enabled = pkg.ContainsKey("userEnabled") ? pkg["userEnabled"] as Dictionary<string, object> : null;
                if (pkg.ContainsKey("userEnabled") && enabled == null) return false;
                Dictionary<string, object> overrideObj = pkg.ContainsKey("userOverride") ? pkg["userOverride"] as Dictionary<string, object> : null;
                if (pkg.ContainsKey("userOverride") && overrideObj == null) return false;
                string root = PluginRoot(pluginId);
                // The two writes are independent: a false result can still leave the enabled file
                // replaced if only the override write failed.
                bool enabledWritten = WriteJsonWithRollback(Path.Combine(root, UserEnabledFileName), enabled ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase));
                bool overrideWritten = WriteJsonWithRollback(Path.Combine(root, UserOverrideFileName), overrideObj ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase));
                return enabledWritten && overrideWritten;
            }
            catch { return false; }
        }

        /// <summary>
        /// Never throws; every failure or null parse becomes an empty case-insensitive map.
        /// </summary>
        private static Dictionary<string, object> ReadObjectOrEmpty(string path)
        {
            try
            {
                if (!File.Exists(path)) return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                return MiniJson.ParseObject(File.ReadAllText(path)) ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            }
            catch { return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Returns null for a missing key or null value; other values are converted with
        /// Convert.ToString, so a numeric pluginId compares as its text.
        /// </summary>
        private static string GetString(Dictionary<string, object> d, string key)
        {
            object o;
            if (!d.TryGetValue(key, out o) || o == null) return null;
            return Convert.ToString(o);
        }
    }
}
