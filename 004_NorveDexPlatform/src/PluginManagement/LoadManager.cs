/*
 * Loads plugins from subfolders of a base directory, each into its own AppDomain, and tracks them
 * until they are unloaded. A load first reads the manifest, then checks the DLL signature, the
 * minimum host version and the license. It then works out the command policy, shadow-copies the
 * plugin's bin folder, activates the entry type in a fresh domain and registers functions, ribbon,
 * task pane and commands with the host. Shared dictionaries record the loaded plugins, their
 * assemblies, their UDFs, their licenses and their load errors. Initialize must refresh licenses
 * before ScanAndLoad so that permission checks see them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Serilog;
using NorveDex.HostAbstraction.Commands;
using NorveDex.Platform.Contracts;
using NorveDex.Platform.CommandBus;
using NorveDex.Platform.Contracts.Data;
using NorveDex.Platform.Licensing;
using NorveDex.Platform.Security;

namespace NorveDex.Platform.PluginManagement
{
    /// <summary>
    /// Owns the plugin lifecycle. Loaded plugins are keyed by display name, while licenses,
    /// assemblies and load errors are keyed by PluginId. All keys are compared case-insensitively.
    /// </summary>
    public class LoadManager
    {
        /// <summary>
        /// Host that the activator registers functions, ribbon and task pane into.
        /// </summary>
        private readonly IHostProxy _host;
        /// <summary>
        /// Root folder; each direct subfolder holding a plugin.manifest.json is treated as one
        /// plugin.
        /// </summary>
        private readonly string _pluginBaseDir;
        /// <summary>
        /// Falls back to the global Serilog logger when none is passed to the constructor.
        /// </summary>
        private readonly ILogger _logger;
        private readonly LicenseStore _licenseStore;
        /// <summary>
        /// Per-machine disable list, checked both by ScanAndLoad and by LoadPlugin before any work
        /// is done.
        /// </summary>
        private readonly LocalPluginState _localState;
        /// <summary>
        /// Keyed by manifest Name, or by the folder name when Name is empty. It is the
        /// duplicate-load guard and is locked on itself for every access.
        /// </summary>
        private readonly Dictionary<string, LoadedPlugin> _loadedPlugins =
            new Dictionary<string, LoadedPlugin>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by PluginId and filled from the assembly that LoadFrom preloads into the current
        /// domain. The entry is removed on load failure and on unload.
        /// </summary>
        private readonly Dictionary<string, Assembly> _pluginAssemblies =
            new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);

        public IReadOnlyDictionary<string, Assembly> PluginAssemblies => _pluginAssemblies;
        /// <summary>
        /// Supplies the host's current UDF list. Comparing its count before and after
        /// RegisterFunctions shows which entries a plugin added.
        /// </summary>
        public Func<List<KeyValuePair<UdfMetadata, Delegate>>> UdfSnapshotProvider { get; set; }
        /// <summary>
        /// Receives the exact entries recorded for a plugin so the host can drop them when that
        /// plugin unloads.
        /// </summary>
        public Action<List<KeyValuePair<UdfMetadata, Delegate>>> UdfRemover { get; set; }
        /// <summary>
        /// When set, it is injected into each plugin domain before Boot. When null, injection is
        /// skipped.
        /// </summary>
        public Action<string, string> DataMigrator { get; set; }
        /// <summary>
        /// Raised once at the end of every ScanAndLoad, even when no plugin loaded.
        /// </summary>
        public event Action PluginsLoaded;
        /// <summary>
        /// Relative to a plugin root; holds the command catalog used to build the command policy.
        /// </summary>
        private const string CommandsJsonRelativePath = "config\\commands.json";
        /// <summary>
        /// Relative to a plugin root; maps assembly file names to true/false to let the user switch
        /// them off.
        /// </summary>
        private const string UserEnabledFileName = "user.enabled.json";
        /// <summary>
        /// Keyed by plugin display name; holds the UDF entries attributed to that plugin by
        /// RecordPluginUdfs.
        /// </summary>
        private readonly Dictionary<string, List<KeyValuePair<UdfMetadata, Delegate>>> _pluginUdfs =
            new Dictionary<string, List<KeyValuePair<UdfMetadata, Delegate>>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// When false, LoadPlugin and ScanAndLoad return without loading, and BuildPermission
        /// rejects with a recorded error.
        /// </summary>
        public bool IsAuthenticated { get; set; } = true;

        /// <summary>
        /// Passed to LicenseHeartbeat.AllowsPaidPlugins. When it does not allow paid plugins, only
        /// licenses whose level ranks 0 are accepted.
        /// </summary>
        public LicenseState CurrentLicenseState { get; set; } = LicenseState.Grace;

        /// <summary>
        /// True if at least one stored license is date-valid today, whatever its level or plugin.
        /// </summary>
        public bool HasVerifiedLicense
        {
            get
            {
                foreach (var lic in _licenses.Values)
                {
                    if (lic != null && lic.IsDateValid(ContractsClock.LocalNow.Date))
                        return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Trusted licenses from the last RefreshPermissions, one per PluginId; a later document
        /// for the same id overwrites an earlier one.
        /// </summary>
        private readonly Dictionary<string, LicenseDocument> _licenses =
            new Dictionary<string, LicenseDocument>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Plugin ids that may load without a license as lifetime; replaced as a whole by
        /// SetFreePlugins.
        /// </summary>
        private readonly HashSet<string> _freePlugins = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Last refusal reason per PluginId, read through GetLoadError; cleared at the start of
        /// each scan.
        /// </summary>
        private readonly Dictionary<string, string> _loadErrors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Signature result per DLL file name for the plugin whose command policy was prepared most
        /// recently; consulted while shadow-copying.
        /// </summary>
        private readonly Dictionary<string, bool> _dllVerifiedCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Compared against each manifest's minHostVersion by HostVersionGate.
        /// </summary>
        public string HostVersion { get; set; } = "1.0.0";

        /// <summary>
        /// Host and base directory are required. The base directory is created if missing, so later
        /// GetDirectories calls always have a folder to enumerate.
        /// </summary>
        public LoadManager(IHostProxy host, string pluginBaseDir, ILogger logger = null)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
            _pluginBaseDir = pluginBaseDir ?? throw new ArgumentNullException(nameof(pluginBaseDir));
            _logger = logger ?? Serilog.Log.Logger;

            if (!Directory.Exists(_pluginBaseDir))
                Directory.CreateDirectory(_pluginBaseDir);

            // License store and local state both persist under the plugin base directory.
            _licenseStore = new LicenseStore(_pluginBaseDir, _logger);
            _localState = new LocalPluginState(_pluginBaseDir, _logger);
        }

        /// <summary>
        /// Loads one plugin. The order is fixed: signature, host version, permission, command
        /// policy, shadow copy, domain creation, activation, contract check, migration, Boot,
        /// registration. The policy must be prepared before the copy because IsDllDeployAllowed
        /// reads it. The plugin is added to _loadedPlugins only after every step has succeeded. A
        /// signature failure or activation error throws. A host-version refusal, an invalid
        /// permission, a local disable or a duplicate name returns quietly.
        /// </summary>
        public void LoadPlugin(string dllPath, string pluginRoot, PluginManifest manifest = null)
        {
            if (string.IsNullOrWhiteSpace(dllPath))
                throw new ArgumentException("DLL 路径不能为空", nameof(dllPath));
            if (string.IsNullOrWhiteSpace(pluginRoot))
                throw new ArgumentException("插件根目录不能为空", nameof(pluginRoot));

            // Silent return rather than an exception, so a scan while logged out loads nothing and
            // records no error.
            if (!IsAuthenticated)
            {
                _logger.Information("[LoadManager] 未登录，拒绝加载插件: {Path}", dllPath);
                return;
            }

            // ScanAndLoad passes the manifest it already parsed; direct callers may pass null so
            // it is read from the plugin root here.
            if (manifest == null)
            {
                var manifestPath = Path.Combine(pluginRoot, "plugin.manifest.json");
                if (!File.Exists(manifestPath))
                    throw new FileNotFoundException("plugin.manifest.json not found", manifestPath);

                var manifestJson = File.ReadAllText(manifestPath);
                manifest = ParseManifestManually(manifestJson);

                if (manifest == null)
                    throw new InvalidOperationException("Failed to parse plugin.manifest.json");
            }

            // This name is the key for duplicate detection, unload and UDF tracking. Two plugins
            // with the same Name collide even if their PluginIds differ.
            var pluginName = string.IsNullOrEmpty(manifest.Name) ? Path.GetFileName(pluginRoot) : manifest.Name;

            if (_localState.IsDisabled(manifest.PluginId))
            {
                _logger.Information("[LoadManager] 插件 {Id} 已被本地停用，拒绝加载", manifest.PluginId);
                return;
            }

            // Lock only for the lookup. The slow work below runs unlocked and the insert takes the
            // lock again at the end.
            lock (_loadedPlugins)
            {
                if (_loadedPlugins.ContainsKey(pluginName))
                {
                    _logger.Debug("[LoadManager] Plugin {Name} already loaded, skipping.", pluginName);
                    return;
                }
            }

            _logger.Information("[LoadManager] Loading plugin: {Name} v{Version} from {Path}",
                pluginName, manifest.Version, dllPath);

            try
            {
                // Verifies the original DLL in the plugin folder before anything is copied or
                // loaded.
                var passed = PluginAuthenticator.Verify(dllPath, pluginRoot, null);
                if (!passed)
                {
                    _logger.Error("[LoadManager] Plugin {Name} authentication FAILED. DLL may be tampered or signed by unknown key.", pluginName);
                    RecordLoadError(manifest.PluginId, "签名校验未通过（DLL 可能被篡改或签名密钥未知）");
                    throw new System.Security.SecurityException($"Plugin '{pluginName}' authentication failed: signature mismatch.");
                }
                _logger.Information("[LoadManager] Plugin {Name} authentication passed.", pluginName);
            }
            catch (System.Security.SecurityException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "[LoadManager] Plugin {Name} authentication error.", pluginName);
                throw;
            }

            try
            {
                // Only InvalidOperationException counts as a version refusal: it records the
                // message and returns without throwing. Other exception types propagate.
                HostVersionGate.CheckMinHost(manifest.MinHostVersion, HostVersion);
            }
            catch (InvalidOperationException hvEx)
            {
                _logger.Information("[LoadManager] Plugin {Name} 拒绝加载：{Reason}", pluginName, hvEx.Message);
                RecordLoadError(manifest.PluginId, hvEx.Message);
                return;
            }

            // Null here means BuildPermission refused and, in most branches, already recorded the
            // reason in _loadErrors.
            var permInfo = LoadPermission(pluginRoot, manifest);
            if (!IsValid(permInfo))
            {
                _logger.Warning("[LoadManager] Plugin {Name} permission invalid (Level={Level}), skipping load.", pluginName, permInfo?.Level);
                return;
            }

            _logger.Information("[LoadManager] Plugin {Name} permission valid: Level={Level}.", pluginName, permInfo.Level);

            // Fills PluginCommandPolicy and _dllVerifiedCache for this plugin; the copy loop below
            // depends on both.
            PrepareCommandPolicy(pluginRoot, manifest, permInfo.CapabilityFlags);

            // A new GUID folder per load, so a reload never overwrites files still held by an
            // earlier domain. UnloadPlugin deletes the whole temp/shadow tree.
            var tempDir = Path.Combine(pluginRoot, "temp", "shadow", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);

            var sourceDir = Path.GetDirectoryName(dllPath);
            if (string.IsNullOrEmpty(sourceDir) || !Directory.Exists(sourceDir))
                throw new DirectoryNotFoundException("插件 bin 目录不存在: " + sourceDir);

            // Recursive walk. Only .dll, .pdb, .json and .config files are copied; anything else
            // is left behind.
            var files = Directory.GetFiles(sourceDir, "*.*", SearchOption.AllDirectories);
            foreach (var file in files)
            {
                var ext = Path.GetExtension(file).ToLowerInvariant();
                if (ext != ".dll" && ext != ".pdb" && ext != ".json" && ext != ".config")
                    continue;
                // Keeps the subfolder layout. For example, sourceDir C:\p\bin and file
                // C:\p\bin\x64\a.dll give x64\a.dll under tempDir. The subfolder is created before
                // the deploy filter, so a skipped file can still leave an empty folder.
                var relativePath = file.Substring(sourceDir.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var destPath = Path.Combine(tempDir, relativePath);
                var destSubDir = Path.GetDirectoryName(destPath);
                if (!string.IsNullOrEmpty(destSubDir) && !Directory.Exists(destSubDir))
                    Directory.CreateDirectory(destSubDir);
                var fileName = Path.GetFileName(file);
                // Skips DLLs that the user disabled or that failed signature checking in
                // RefreshDllVerification. Files the cache does not know are copied.
                if (!IsDllDeployAllowed(manifest.PluginId, fileName)) continue;
                // These host assemblies are never placed in the shadow folder, so the plugin
                // domain, whose base is that folder, cannot pick up a private copy from it.
                if (fileName == "NorveDex.Platform.Contracts.dll" ||
                    fileName == "NorveDex.Platform.dll" ||
                    fileName == "NorveDex.Foundation.dll" ||
                    fileName == "NorveDex.HostAbstraction.dll" ||
                    fileName == "NorveDex.Ui.Framework.dll")
                    continue;
                File.Copy(file, destPath, true);
            }

            var shadowDllPath = Path.Combine(tempDir, Path.GetFileName(dllPath));
            _logger.Debug("[LoadManager] Shadow copied: {SrcDir} -> {DstDir}", sourceDir, tempDir);

            // Registers the shadow folder with the assembly resolver before the preload, so the
            // plugin's dependencies can be found there.
            PluginAssemblyResolver.AddPath(tempDir);

            try
            {
                // Loads the shadow DLL into the current domain so its types are visible through
                // PluginAssemblies. An assembly loaded this way stays in the current domain when
                // the plugin domain is unloaded. A failure here is only logged and the load
                // continues.
                var hostAssembly = Assembly.LoadFrom(shadowDllPath);
                lock (_pluginAssemblies) { _pluginAssemblies[manifest.PluginId] = hostAssembly; }
                _logger.Information("[LoadManager] 宿主域预加载插件程序集成功: {Name} @ {Path}", hostAssembly.GetName().Name, shadowDllPath);
            }
            catch (Exception loadEx)
            {
                _logger.Warning(loadEx, "[LoadManager] 宿主域预加载插件程序集失败: {Path}", shadowDllPath);
            }

            // The domain resolves from the shadow folder. ShadowCopyFiles is off because the files
            // are already private copies.
            var appDomainSetup = new AppDomainSetup
            {
                ApplicationBase = tempDir,
                PrivateBinPath = tempDir,
                ShadowCopyFiles = "false",
                LoaderOptimization = System.LoaderOptimization.SingleDomain
            };
            // The GUID suffix keeps domain names unique across reloads of the same plugin.
            var domainName = string.Format("Plugin_{0}_{1:N}", pluginName, Guid.NewGuid());

            var domain = AppDomain.CreateDomain(domainName, null, appDomainSetup);
            // Installs assembly resolution inside the new domain before any plugin type is
            // touched.
            PluginDomainResolver.InstallInto(domain, _logger, domainName);

            try
            {

                var activator = PluginActivator.Create(domain);

                var entryType = manifest.EntryType;
                // With no entryType in the manifest, the helper searches the shadow DLL inside the
                // plugin domain for the entry type.
                if (string.IsNullOrWhiteSpace(entryType))
                {
                    entryType = PluginDomainHelper.Create(domain).FindPluginTypeName(shadowDllPath, manifest.PluginId);
                }

                if (string.IsNullOrWhiteSpace(entryType))
                {
                    // Unloads immediately. The catch below tries Unload again inside an empty
                    // catch, so the original exception is the one rethrown.
                    AppDomain.Unload(domain);
                    throw new InvalidOperationException($"No type implementing IPluginContract found in {Path.GetFileName(dllPath)}");
                }

                var pluginInstance = activator.Activate(shadowDllPath, entryType);

                // 契约版本检查：读取宿主依赖目录中契约程序集的 ContractVersion.Version
                string loadedContractVersion = null;
                // Any failure in this lookup, including a missing field, leaves the version null.
                // The warning treats that as incompatible, and the gate below decides.
                try
                {
                    var hostDepsDir = PluginDomainResolver.ResolveHostDepsDir();
                    if (!string.IsNullOrEmpty(hostDepsDir))
                    {
                        var contractsPath = Path.Combine(hostDepsDir, "NorveDex.Platform.Contracts.dll");
                        if (File.Exists(contractsPath))
                        {
                            var contractsAsm = Assembly.LoadFrom(contractsPath);
                            var cvType = contractsAsm.GetType("NorveDex.Platform.Contracts.ContractVersion");
                            if (cvType != null)
                            {
                                loadedContractVersion = (string)cvType
                                    .GetField("Version", BindingFlags.Public | BindingFlags.Static)
                                    .GetValue(null);
                            }
                        }
                    }
                }
                catch (Exception cvEx)
                {
                    _logger.Warning(cvEx, "[LoadManager] 插件 {Name} 契约版本读取失败，按不兼容拒绝加载。", pluginName);
                }
                // Runs after Activate but before Boot. A throw here reaches the catch, which
                // unloads the domain.
                ContractVersionGate.EnsurePluginCompatible(loadedContractVersion);
                // Must run before MigrateLegacyDatabases and Boot so that code in the plugin
                // domain can see the migrator from its first start.
                TryInjectDataMigrator(domain, pluginName);
                MigrateLegacyDatabases(pluginRoot, manifest.PluginId);
                activator.Boot(manifest.PluginId, pluginRoot, permInfo);
                // Brackets RegisterFunctions. With 10 UDFs before and 13 after, entries 10 to 12
                // of the snapshot are attributed to this plugin.
                var udfCountBefore = GetHostUdfCount();
                activator.RegisterFunctions(_host);
                var udfCountAfter = GetHostUdfCount();
                RecordPluginUdfs(pluginName, udfCountBefore, udfCountAfter);
                activator.RegisterRibbon(_host);
                activator.RegisterTaskPane(_host);

                // Recorded only after Boot and all registrations succeeded, so a half-started
                // plugin never appears as loaded.
                lock (_loadedPlugins)
                {
                    _loadedPlugins[pluginName] = new LoadedPlugin
                    {
                        Instance = pluginInstance,
                        Activator = activator,
                        Domain = domain,
                        Manifest = manifest,
                        Permission = permInfo,
                        PluginRoot = pluginRoot
                    };
                }

                // Registered last, so commands cannot reach a plugin that is not yet in
                // _loadedPlugins. The id reported by the activator wins over the manifest id.
                CommandBus.CommandBus.Register(activator.GetPluginId() ?? manifest.PluginId, commandId => activator.ExecuteCommand(commandId));

                _logger.Information("[LoadManager] Plugin {Name} loaded successfully in AppDomain {Domain}.", pluginName, domainName);
            }
            catch (Exception ex)
            {
                // Rollback: forget the preloaded assembly entry, unload the domain (errors
                // swallowed) and rethrow to the caller. The shadow folder stays on disk until a
                // later unload deletes temp/shadow.
                _logger.Error(ex, "[LoadManager] Failed to load plugin {Name}, unloading AppDomain.", pluginName);
                if (!string.IsNullOrEmpty(manifest.PluginId))
                    lock (_pluginAssemblies) { _pluginAssemblies.Remove(manifest.PluginId); }
                try { AppDomain.Unload(domain); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Tears down in a fixed order: the bookkeeping entry is removed first, then command
        /// routing, policy and UDFs, then the plugin's own OnUnload, then the domain. Each risky
        /// step is isolated, so one failure does not stop the rest. An unknown name only logs a
        /// warning.
        /// </summary>
        public void UnloadPlugin(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("插件名称不能为空", nameof(name));

            LoadedPlugin loaded;
            lock (_loadedPlugins)
            {
                if (!_loadedPlugins.TryGetValue(name, out loaded))
                {
                    _logger.Warning("[LoadManager] Plugin {Name} not loaded, cannot unload.", name);
                    return;
                }
                // Removed under the lock before the teardown, so a second call for the same name
                // finds nothing and returns.
                _loadedPlugins.Remove(name);
            }

            // Uses the same id choice as registration, so the entry added in LoadPlugin is the one
            // removed.
            CommandBus.CommandBus.Unregister(loaded.Activator.GetPluginId() ?? loaded.Manifest.PluginId);
            PluginCommandPolicy.Remove(loaded.Manifest.PluginId);
            _logger.Information("[LoadManager] Unloading plugin: {Name}", name);
            UnregisterPluginUdfs(name);

            // OnUnload runs in the plugin domain. If it exceeds the timeout a warning is logged
            // and teardown continues while the call may still be running.
            RunWithTimeout("OnUnload(" + name + ")", () =>
            {
                try { loaded.Activator.Unload(); }
                catch (Exception ex) { _logger.Warning(ex, "[LoadManager] Plugin {Name} OnUnload threw exception.", name); }
            });

            // Same 15-second watch around domain unload; an exception is logged and swallowed
            // inside the task.
            RunWithTimeout("AppDomain.Unload(" + name + ")", () =>
            {
                try { AppDomain.Unload(loaded.Domain); }
                catch (Exception ex) { _logger.Warning(ex, "[LoadManager] Failed to unload AppDomain for {Name}.", name); }
            });

            // Only drops the dictionary reference; the assembly loaded into the current domain by
            // LoadFrom stays loaded.
            if (!string.IsNullOrEmpty(loaded.Manifest.PluginId))
            {
                lock (_pluginAssemblies) { _pluginAssemblies.Remove(loaded.Manifest.PluginId); }
            }

            PluginRibbonRegistry.Unregister(loaded.Manifest.PluginId);

            try
            {
                // Deletes every GUID shadow folder under this plugin's temp/shadow, not just the
                // current one. A failure, such as a file still in use, is logged, not thrown.
                var tempRoot = Path.Combine(loaded.PluginRoot, "temp", "shadow");
                if (Directory.Exists(tempRoot))
                {
                    Directory.Delete(tempRoot, true);
                    _logger.Debug("[LoadManager] Cleaned shadow directory for {Name}: {Path}", name, tempRoot);
                }
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "[LoadManager] Failed to clean shadow directory for {Name}.", name);
            }

            _logger.Information("[LoadManager] Plugin {Name} unloaded.", name);
        }

        /// <summary>
        /// Finds the first loaded plugin whose PluginId matches case-insensitively and unloads it
        /// by display name. Returns false when none is loaded.
        /// </summary>
        public bool UnloadPluginById(string pluginId)
        {
            if (string.IsNullOrEmpty(pluginId)) return false;

            string pluginName = null;
            // The lookup holds the lock; UnloadPlugin runs after it is released because it takes
            // the same lock itself.
            lock (_loadedPlugins)
            {
                foreach (var kv in _loadedPlugins)
                {
                    if (string.Equals(kv.Value.Manifest.PluginId, pluginId, StringComparison.OrdinalIgnoreCase))
                    {
                        pluginName = kv.Key;
                        break;
                    }
                }
            }

            if (pluginName == null)
            {
                _logger.Information("[LoadManager] 插件 {Id} 未加载，无需卸载", pluginId);
                return false;
            }

            UnloadPlugin(pluginName);
            return true;
        }

        /// <summary>
        /// Only changes persisted state. Disabling does not unload a running plugin; it blocks
        /// later loads.
        /// </summary>
        public bool IsPluginDisabled(string pluginId) => _localState.IsDisabled(pluginId);

        public bool SetPluginDisabled(string pluginId, bool disabled) => _localState.SetDisabled(pluginId, disabled);

        public List<string> GetDisabledPluginIds() => _localState.GetDisabledIds();

        /// <summary>
        /// Copies the names under the lock, then unloads each one outside it, because UnloadPlugin
        /// takes the lock itself.
        /// </summary>
        public void ShutdownAll()
        {
            int loadedCount;
            List<string> names;
            lock (_loadedPlugins)
            {
                loadedCount = _loadedPlugins.Count;
                names = new List<string>(_loadedPlugins.Keys);
            }

            _logger.Information("[LoadManager] Shutting down all plugins ({Count} loaded).", loadedCount);

            foreach (var name in names)
            {
                UnloadPlugin(name);
            }

            // Clear and the registry reset are a final sweep after each UnloadPlugin has already
            // removed its own entries.
            lock (_loadedPlugins) { _loadedPlugins.Clear(); }
            PluginRibbonRegistry.Clear();
            _logger.Information("[LoadManager] All plugins shut down.");
        }

        /// <summary>
        /// Licenses must be loaded before scanning, because BuildPermission reads _licenses for
        /// every plugin.
        /// </summary>
        public void Initialize()
        {
            _logger.Information("[LoadManager] Initializing, pluginBaseDir={Dir}", _pluginBaseDir);
            RefreshPermissions();
            ScanAndLoad();
        }

        /// <summary>
        /// Rebuilds the license map from the store, then recomputes permissions for plugins that
        /// are already loaded. Archive and load failures are logged, never thrown.
        /// </summary>
        public void RefreshPermissions()
        {
            try { _licenseStore.ArchiveLegacyCache(); }
            catch (Exception ex)
            {
                _logger.Warning(ex, "[LoadManager] 归档旧 permission.cache 失败");
            }

            try
            {
                int badCount;
                // The store returns only documents that passed verification; badCount reports how
                // many failed.
                var docs = _licenseStore.LoadVerified(null, out badCount);
                // Cleared only after LoadVerified returned, so a throwing load leaves the previous
                // licenses in place.
                _licenses.Clear();
                foreach (var doc in docs)
                {
                    // Documents without a PluginId cannot be matched to a manifest and are
                    // dropped.
                    if (doc == null || string.IsNullOrEmpty(doc.PluginId)) continue;
                    _licenses[doc.PluginId] = doc;
                }
                _logger.Information("[LoadManager] 许可证加载完成: 可信 {Ok} 条, 验签失败 {Bad} 条", _licenses.Count, badCount);

                // A loaded plugin keeps its old permission when the new result is null. Refreshing
                // updates grants but never takes a running plugin's permission away.
                foreach (var p in _loadedPlugins.Values)
                {
                    var perm = BuildPermission(p.Manifest);
                    if (perm != null) p.Permission = perm;
                }
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "[LoadManager] 刷新许可证失败");
            }
        }

        /// <summary>
        /// Clears both the in-memory map and the persisted store. Loaded plugins keep their current
        /// permission objects.
        /// </summary>
        public void ClearLicenses()
        {
            _licenses.Clear();
            _licenseStore.Clear();
        }

        /// <summary>
        /// Persists the raw license texts, then reloads them so only verified documents reach
        /// _licenses.
        /// </summary>
        public void SaveLicenses(IEnumerable<string> rawLicenses)
        {
            _licenseStore.SaveRaw(rawLicenses);
            RefreshPermissions();
        }

        /// <summary>
        /// Tries every plugin folder, isolating failures per folder. A folder is skipped without a
        /// manifest, without an entryPoint, when disabled or when its DLL is missing. Plugins
        /// already loaded are skipped by LoadPlugin's name check, so calling it again only picks up
        /// new or previously refused plugins.
        /// </summary>
        public void ScanAndLoad()
        {
            if (!IsAuthenticated)
            {
                _logger.Information("[LoadManager] 未登录，跳过插件扫描加载（授权校验前置）");
                return;
            }

            _logger.Information("[LoadManager] Scanning plugin directory: {Dir}", _pluginBaseDir);

            // Errors from a previous scan are dropped first, so GetLoadError reflects this scan
            // only.
            ClearLoadErrors();

            var dirs = Directory.GetDirectories(_pluginBaseDir);

            foreach (var dir in dirs)
            {
                var manifestPath = Path.Combine(dir, "plugin.manifest.json");
                if (!File.Exists(manifestPath))
                {
                    _logger.Debug("[LoadManager] Skipping {Dir}: no plugin.manifest.json", dir);
                    continue;
                }

                try
                {
                    var manifestJson = File.ReadAllText(manifestPath);
                    var manifest = ParseManifestManually(manifestJson);

                    // entryPoint is required here, unlike in a direct LoadPlugin call, because the
                    // DLL path is built from it.
                    if (manifest == null || string.IsNullOrWhiteSpace(manifest.EntryPoint))
                    {
                        _logger.Warning("[LoadManager] Invalid manifest in {Dir}, skipping.", dir);
                        continue;
                    }

                    if (_localState.IsDisabled(manifest.PluginId))
                    {
                        _logger.Information("[LoadManager] {PluginId} 已被本地停用，跳过加载", manifest.PluginId);
                        continue;
                    }

                    // The entry DLL must sit directly in the bin subfolder named by entryPoint.
                    var dllPath = Path.Combine(dir, "bin", manifest.EntryPoint);
                    if (!File.Exists(dllPath))
                    {
                        _logger.Warning("[LoadManager] DLL not found: {Path}, skipping.", dllPath);
                        continue;
                    }

                    LoadPlugin(dllPath, dir, manifest);
                }
                catch (Exception ex)
                {
                    // Logs and moves on, so one bad plugin does not stop the others. The reason
                    // may already be in _loadErrors.
                    _logger.Error(ex, "[LoadManager] Failed to load plugin from {Dir}", dir);
                }
            }

            int count;
            lock (_loadedPlugins)
            {
                count = _loadedPlugins.Count;
            }
            _logger.Information("[LoadManager] Scan complete. {Count} plugins loaded.", count);
            // A throwing subscriber is logged so it cannot break the scan.
            try { PluginsLoaded?.Invoke(); }
            catch (Exception ex) { _logger.Warning(ex, "[LoadManager] PluginsLoaded 事件处理异常"); }
        }

        /// <summary>
        /// Calls OnHostReady on a snapshot taken under the lock. Plugin callbacks therefore run
        /// without holding it, and an unload during notification cannot break the loop. A throwing
        /// plugin is logged and the rest are still notified.
        /// </summary>
        public void NotifyHostReady()
        {
            List<LoadedPlugin> snapshot;
            lock (_loadedPlugins)
            {
                snapshot = new List<LoadedPlugin>(_loadedPlugins.Values);
            }

            foreach (var p in snapshot)
            {
                try
                {
                    p.Activator?.OnHostReady();
                }
                catch (Exception ex)
                {
                    _logger.Warning(ex, "[LoadManager] OnHostReady 调用失败: {Name}", p.Manifest?.Name);
                }
            }

            _logger.Information("[LoadManager] 已通知 {Count} 个插件：宿主就绪", snapshot.Count);
        }

        // 单次清理超时得有告警，不得静默挂死。
        private void RunWithTimeout(string label, Action action, int timeoutMs = 15000)
        {
            if (action == null) return;
            Task task;
            try
            {
                task = Task.Run(action);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "[LoadManager] {Label} 启动失败。", label);
                return;
            }

            if (task.Wait(timeoutMs)) return;

            _logger.Warning("[LoadManager] {Label} 超过 {TimeoutMs}ms 未完成，可能存在卸载挂起。", label, timeoutMs);
        }

        /// <summary>
        /// Removes the record under the lock, then calls the remover outside it. If the remover
        /// throws, the record is already gone and only a warning remains.
        /// </summary>
        private void UnregisterPluginUdfs(string name)
        {
            List<KeyValuePair<UdfMetadata, Delegate>> entries;
            lock (_pluginUdfs)
            {
                // Nothing recorded, for example when the count did not grow, means there is
                // nothing to remove.
                if (!_pluginUdfs.TryGetValue(name, out entries) || entries == null || entries.Count == 0)
                {
                    return;
                }
                _pluginUdfs.Remove(name);
            }

            try
            {
                UdfRemover?.Invoke(entries);
                _logger.Information("[LoadManager] 已注销插件 {Name} 的 {Count} 个 UDF 记录。", name, entries.Count);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "[LoadManager] 注销插件 {Name} UDF 失败（兜底：重载后重登记覆盖）。", name);
            }
        }

        /// <summary>
        /// Replaces the whole set. Ids are trimmed and blank ones dropped; null yields an empty
        /// set. Changes affect only permissions built later, such as at the next load or refresh.
        /// </summary>
        public void SetFreePlugins(IEnumerable<string> pluginIds)
        {
            _freePlugins.Clear();
            if (pluginIds != null)
            {
                foreach (var id in pluginIds)
                {
                    if (!string.IsNullOrWhiteSpace(id)) _freePlugins.Add(id.Trim());
                }
            }
            _logger.Information("[LoadManager] 免费插件集合已更新：{Count} 个", _freePlugins.Count);
        }

        public List<string> GetFreePlugins() => new List<string>(_freePlugins);

        /// <summary>
        /// Case-insensitive match against the trimmed stored ids; the queried id itself is not
        /// trimmed.
        /// </summary>
        public bool IsFreePlugin(string pluginId)
            => !string.IsNullOrEmpty(pluginId) && _freePlugins.Contains(pluginId);

        public string GetLoadError(string pluginId)
        {
            if (!string.IsNullOrEmpty(pluginId) &&
                _loadErrors.TryGetValue(pluginId, out var reason))
                return reason;
            return null;
        }

        public void ClearLoadErrors() => _loadErrors.Clear();

        /// <summary>
        /// Overwrites any earlier reason for the same id, so only the latest refusal is kept. Empty
        /// ids are not recorded.
        /// </summary>
        private void RecordLoadError(string pluginId, string reason)
        {
            if (string.IsNullOrEmpty(pluginId)) return;
            _loadErrors[pluginId] = reason;
        }

        /// <summary>
        /// Lists PluginIds of every folder with a readable manifest, loaded or not and disabled or
        /// not. An unreadable manifest is skipped with a warning, and an enumeration failure
        /// returns what was gathered so far.
        /// </summary>
        public List<string> GetInstalledPluginIds()
        {
            var list = new List<string>();
            try
            {
                foreach (var dir in Directory.GetDirectories(_pluginBaseDir))
                {
                    var manifestPath = Path.Combine(dir, "plugin.manifest.json");
                    if (File.Exists(manifestPath))
                    {
                        try
                        {
                            var json = File.ReadAllText(manifestPath);
                            var m = ParseManifestManually(json);
                            if (m != null && !string.IsNullOrEmpty(m.PluginId))
                                list.Add(m.PluginId);
                        }
                        catch (Exception ex)
                        {
                            _logger.Warning(ex, "[LoadManager] 读取 manifest 失败: {Dir}", dir);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "[LoadManager] 枚举插件目录失败");
            }
            return list;
        }

        /// <summary>
        /// Only licenses valid on today's local date; GetAllLicenses returns them regardless of
        /// date.
        /// </summary>
        public List<LicenseDocument> GetVerifiedLicenses()
        {
            var list = new List<LicenseDocument>();
            foreach (var lic in _licenses.Values)
            {
                if (lic == null) continue;
                if (lic.IsDateValid(ContractsClock.LocalNow.Date))
                    list.Add(lic);
            }
            return list;
        }

        public List<LicenseDocument> GetAllLicenses()
        {
            var list = new List<LicenseDocument>();
            foreach (var lic in _licenses.Values)
            {
                if (lic == null) continue;
                list.Add(lic);
            }
            return list;
        }

        public List<string> GetLoadedPluginIds()
        {
            var list = new List<string>();
            lock (_loadedPlugins)
            {
                foreach (var kv in _loadedPlugins)
                {
                    if (!string.IsNullOrEmpty(kv.Value.Manifest.PluginId))
                        list.Add(kv.Value.Manifest.PluginId);
                }
            }
            return list;
        }

        public IReadOnlyList<string> GetLoadedPluginNames()
        {
            lock (_loadedPlugins)
            {
                return new List<string>(_loadedPlugins.Keys);
            }
        }

        public bool IsPluginLoadedById(string pluginId)
        {
            if (string.IsNullOrEmpty(pluginId)) return false;
            lock (_loadedPlugins)
            {
                foreach (var kv in _loadedPlugins)
                {
                    if (string.Equals(kv.Value.Manifest.PluginId, pluginId, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A loaded plugin's stored permission comes first. Otherwise a stored license is converted
        /// without a manifest, so its CapabilityFlags are empty and its date and level are not
        /// checked here.
        /// </summary>
        public PermissionInfo GetPermissionByPluginId(string pluginId)
        {
            if (string.IsNullOrEmpty(pluginId)) return null;
            lock (_loadedPlugins)
            {
                foreach (var kv in _loadedPlugins)
                {
                    if (string.Equals(kv.Value.Manifest.PluginId, pluginId, StringComparison.OrdinalIgnoreCase))
                        return kv.Value.Permission;
                }
            }
            if (_licenses.TryGetValue(pluginId, out var doc))
                return ToPermissionInfo(doc, pluginId, null);
            return null;
        }

        /// <summary>
        /// A null result from the bus is logged as not loaded or unknown command. Either way the
        /// bus result is returned unchanged.
        /// </summary>
        public string ExecuteCommand(string pluginId, string commandId)
        {
            if (string.IsNullOrEmpty(pluginId) || string.IsNullOrEmpty(commandId)) return null;
            var result = CommandBus.CommandBus.ExecuteCommand(pluginId, commandId);
            if (result != null)
            {
                _logger.Information("[LoadManager] ExecuteCommand: {Plugin} → {Cmd}", pluginId, commandId);
                return result;
            }
            _logger.Warning("[LoadManager] ExecuteCommand: plugin {Id} not loaded or command unknown", pluginId);
            return result;
        }

        /// <summary>
        /// Null-safe wrapper so callers can pass a refused permission directly.
        /// </summary>
        public static bool IsValid(PermissionInfo perm)
        {
            if (perm == null) return false;
            return perm.IsValid;
        }

        /// <summary>
        /// Like ClearLicenses, and also archives the legacy cache file.
        /// </summary>
        public void ClearPermissionCache()
        {
            _licenses.Clear();
            _licenseStore.Clear();
            _licenseStore.ArchiveLegacyCache();
        }

        /// <summary>
        /// Returns 0 when there is no provider, it returns null, or it throws. RecordPluginUdfs
        /// then sees no growth and records nothing.
        /// </summary>
        private int GetHostUdfCount()
        {
            try
            {
                var snapshot = UdfSnapshotProvider?.Invoke();
                return snapshot?.Count ?? 0;
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "[LoadManager] 读取宿主 UDF 快照计数失败（按 0 处理）。");
                return 0;
            }
        }

        /// <summary>
        /// Attributes the snapshot slice between the two counts to the plugin, assuming new UDFs
        /// are appended at the end. For example, before=4 and after=6 take GetRange(4, 2). Nothing
        /// is recorded when the count did not grow or when the fresh snapshot is shorter than
        /// after.
        /// </summary>
        private void RecordPluginUdfs(string pluginName, int before, int after)
        {
            if (before < 0 || after <= before || UdfSnapshotProvider == null)
            {
                return;
            }

            try
            {
                var snapshot = UdfSnapshotProvider();
                if (snapshot == null || after > snapshot.Count) return;

                var added = snapshot.GetRange(before, after - before);
                lock (_pluginUdfs)
                {
                    // Overwrites any earlier record under the same name, so a reload keeps only
                    // the latest UDFs.
                    _pluginUdfs[pluginName] = added;
                }
                _logger.Information("[LoadManager] 插件 {Name} 登记 {Count} 个 UDF（归属记录）。", pluginName, added.Count);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "[LoadManager] 记录插件 {Name} UDF 归属失败。", pluginName);
            }
        }

        /// <summary>
        /// Always returns an instance. Keys that are missing keep the class defaults, and blank
        /// JSON yields an all-default manifest. The three arrays are never null.
        /// </summary>
        private static PluginManifest ParseManifestManually(string json)
        {
            var manifest = new PluginManifest();
            if (string.IsNullOrWhiteSpace(json)) return manifest;
            manifest.PluginId = JsonUtil.ExtractString(json, "pluginId") ?? manifest.PluginId;
            manifest.Name = JsonUtil.ExtractString(json, "name") ?? manifest.Name;
            manifest.Version = JsonUtil.ExtractString(json, "version") ?? manifest.Version;
            manifest.EntryPoint = JsonUtil.ExtractString(json, "entryPoint") ?? manifest.EntryPoint;
            manifest.EntryType = JsonUtil.ExtractString(json, "entryType") ?? manifest.EntryType;
            manifest.RequiredLevel = JsonUtil.ExtractString(json, "requiredLevel") ?? manifest.RequiredLevel;
            manifest.MinHostVersion = JsonUtil.ExtractString(json, "minHostVersion") ?? manifest.MinHostVersion;
            manifest.Description = JsonUtil.ExtractString(json, "description") ?? manifest.Description;
            manifest.Capabilities = JsonUtil.ExtractStringArray(json, "capabilities") ?? new List<string>();
            manifest.Dependencies = JsonUtil.ExtractStringArray(json, "dependencies") ?? new List<string>();
            manifest.CapabilityFlags = JsonUtil.ExtractStringArray(json, "capabilityFlags") ?? new List<string>();
            return manifest;
        }

        /// <summary>
        /// Manifest fields as read from plugin.manifest.json. Defaults apply when a key is missing:
        /// requiredLevel "trial" and minHostVersion "1.0.0".
        /// </summary>
        public class PluginManifest
        {
            public string PluginId { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public string Version { get; set; } = string.Empty;
            public string EntryPoint { get; set; } = string.Empty;
            public string EntryType { get; set; } = string.Empty;
            public string RequiredLevel { get; set; } = "trial";
            public string MinHostVersion { get; set; } = "1.0.0";
            public string Description { get; set; } = string.Empty;
            public List<string> Capabilities { get; set; } = new List<string>();
            public List<string> Dependencies { get; set; } = new List<string>();
            /// <summary>
            /// 插件声明需要的能力位；加载时随授权信息下发给插件。
            /// </summary>
            public List<string> CapabilityFlags { get; set; } = new List<string>();
        }

        /// <summary>
        /// Everything UnloadPlugin needs to tear a plugin down: its activator, domain, manifest and
        /// root folder.
        /// </summary>
        private sealed class LoadedPlugin
        {
            public object Instance { get; set; }
            public PluginActivator Activator { get; set; }
            public AppDomain Domain { get; set; }
            public PluginManifest Manifest { get; set; }
            /// <summary>
            /// Replaced by RefreshPermissions when a new permission can be built.
            /// </summary>
            public PermissionInfo Permission { get; set; }
            public string PluginRoot { get; set; }
        }

        /// <summary>
        /// Thin wrapper over BuildPermission that also logs any capability flags granted.
        /// </summary>
        private PermissionInfo LoadPermission(string pluginRoot, PluginManifest manifest)
        {
            var info = BuildPermission(manifest);
            if (info != null && info.CapabilityFlags != null && info.CapabilityFlags.Count > 0)
            {
                _logger.Information("[LoadManager] {PluginId} 授权通过，能力位下发: {Flags}",
                    manifest.PluginId, string.Join(",", info.CapabilityFlags));
            }
            return info;
        }

        // 授权判定集中于此：
        // - 未登录：拒绝加载（先行条件）；
        // - 已登录：取 LicenseStore 中匹配 pluginId 的已验签许可证 → 验日期（可信本地时间）→ 比较档位 → IsValid。
        // 试用档 = 已登录的合法档位，不绕过验签。
        private PermissionInfo BuildPermission(PluginManifest manifest)
        {
            // Returns null on every refusal, and each refusal except a null manifest records its
            // reason for GetLoadError.
            if (manifest == null) return null;

            if (!IsAuthenticated)
            {
                _logger.Information("[LoadManager] {PluginId} 拒绝加载：未登录", manifest.PluginId);
                RecordLoadError(manifest.PluginId, "未登录（请先在宿主登录）");
                return null;
            }

            // Missing or empty requiredLevel is treated as trial. Rank 0 is the level that may run
            // without a license.
            string requiredLevel = string.IsNullOrEmpty(manifest.RequiredLevel) ? "trial" : manifest.RequiredLevel;
            int requiredRank = LicenseDocument.LevelRank(requiredLevel);

            LicenseDocument lic = null;
            if (string.IsNullOrEmpty(manifest.PluginId)
                || !_licenses.TryGetValue(manifest.PluginId, out lic)
                || lic == null)
            {
                // Only reached when no license exists for the id. A free plugin that has a license
                // still goes through the license checks below.
                if (IsFreePlugin(manifest.PluginId))
                {
                    // 免费插件（服务端三档价格全为 0）：无证放行为永久档，权益等同购买
                    _logger.Information("[LoadManager] {PluginId} 以免费插件放行（服务端三档价格全为 0）", manifest.PluginId);
                    // Lifetime grant starting today and ending at the latest representable date.
                    var freeInfo = new PermissionInfo
                    {
                        PluginId = manifest.PluginId,
                        Level = "lifetime",
                        StartDate = ContractsClock.LocalNow.Date,
                        EndDate = DateTime.MaxValue.Date,
                        CapabilityFlags = CopyFlags(manifest)
                    };
                    return freeInfo;
                }

                if (requiredRank == 0)
                {
                    // 试用档免费试用：无证也放行（默认 7 天，当日起算）
                    _logger.Information("[LoadManager] {PluginId} 以试用档放行（无证试用）", manifest.PluginId);
                    // Seven days counted from today; for example, loaded on the 1st it runs until
                    // the 8th.
                    var trialInfo = new PermissionInfo
                    {
                        PluginId = manifest.PluginId,
                        Level = "trial",
                        StartDate = ContractsClock.LocalNow.Date,
                        EndDate = ContractsClock.LocalNow.Date.AddDays(7),
                        CapabilityFlags = CopyFlags(manifest)
                    };
                    return trialInfo;
                }

                _logger.Information("[LoadManager] {PluginId} 拒绝加载：未购买（无有效许可证）", manifest.PluginId);
                RecordLoadError(manifest.PluginId, "未购买（可免费试用或购买后使用）");
                return null;
            }

            // The license date range is checked first, so an expired license is refused before its
            // level is compared.
            if (!lic.IsDateValid(ContractsClock.LocalNow.Date))
            {
                _logger.Warning("[LoadManager] {PluginId} 拒绝加载：许可证已过期或未生效（{Start} ~ {End}）",
                    manifest.PluginId, lic.StartDate, lic.EndDate);
                RecordLoadError(manifest.PluginId,
                    $"授权已过期（{lic.StartDate:yyyy-MM-dd} ~ {(!string.IsNullOrEmpty(lic.EndDate) ? lic.EndDate : "永久")}）");
                return null;
            }

            int grantedRank = LicenseDocument.LevelRank(lic.Level);
            // A higher-ranked license satisfies a lower requirement; an equal rank is enough.
            if (grantedRank < requiredRank)
            {
                _logger.Information("[LoadManager] {PluginId} 拒绝加载：许可证档位不足（{Granted} < {Req}）",
                    manifest.PluginId, lic.Level, requiredLevel);
                RecordLoadError(manifest.PluginId, $"授权档位不足（当前 {lic.Level} < 需要 {requiredLevel}）");
                return null;
            }

            // 授权状态不允许付费插件时仅 trial 可用
            if (!LicenseHeartbeat.AllowsPaidPlugins(CurrentLicenseState) && grantedRank > 0)
            {
                _logger.Warning("[LoadManager] {PluginId} 拒绝加载：授权状态为 {State}（仅 trial 可用）",
                    manifest.PluginId, CurrentLicenseState);
                RecordLoadError(manifest.PluginId, "授权校验未通过（离线超宽限期或已吊销）");
                return null;
            }

            return ToPermissionInfo(lic, manifest.PluginId, manifest);
        }

        /// <summary>
        /// Falls back to the given id when the document has none. A missing start defaults to today
        /// and a missing end to the latest date.
        /// </summary>
        private static PermissionInfo ToPermissionInfo(LicenseDocument doc, string pluginId, PluginManifest manifest)
        {
            return new PermissionInfo
            {
                PluginId = string.IsNullOrEmpty(doc.PluginId) ? pluginId : doc.PluginId,
                Level = doc.Level,
                StartDate = doc.GetStartDate() ?? ContractsClock.LocalNow.Date,
                EndDate = doc.GetEndDate() ?? DateTime.MaxValue.Date,
                CapabilityFlags = CopyFlags(manifest)
            };
        }

        /// <summary>
        /// Copies into a new list so a permission never shares the manifest's list; a null manifest
        /// or null flags yield an empty list.
        /// </summary>
        private static List<string> CopyFlags(PluginManifest manifest)
        {
            var src = manifest != null ? manifest.CapabilityFlags : null;
            return new List<string>(src ?? new List<string>());
        }

        /// <summary>
        /// Creates the injector inside the plugin domain and passes the migrator to it. It loads
        /// the injector's assembly by file path when a location is known, and by full name
        /// otherwise. Any failure only logs, so the plugin still loads without migration.
        /// </summary>
        private void TryInjectDataMigrator(AppDomain domain, string pluginName)
        {
            try
            {
                var migrator = DataMigrator;
                if (migrator == null) return;
                var injectorType = typeof(PluginDataMigratorInjector);
                PluginDataMigratorInjector injector;
                string injectorLocation;
                try { injectorLocation = injectorType.Assembly.Location; } catch { injectorLocation = null; }
                if (string.IsNullOrEmpty(injectorLocation))
                {
                    injector = (PluginDataMigratorInjector)domain.CreateInstanceAndUnwrap(
                        injectorType.Assembly.FullName,
                        injectorType.FullName);
                }
                else
                {
                    injector = (PluginDataMigratorInjector)domain.CreateInstanceFromAndUnwrap(
                        injectorLocation,
                        injectorType.FullName);
                }
                injector.Set(migrator);
                _logger.Information("[LoadManager] 已将 DataMigrator 注入插件域: {Name}", pluginName);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "[LoadManager] 注入 DataMigrator 到插件域失败（本次跳过迁移，不影响加载）: {Name}", pluginName);
            }
        }

        /// <summary>
        /// Moves top-level .db files from the plugin's old db folder into a per-plugin folder under
        /// the data root. It runs on every load, but once the files have moved the old folder holds
        /// nothing more to move.
        /// </summary>
        public void MigrateLegacyDatabases(string pluginRoot, string pluginId)
        {
            if (string.IsNullOrWhiteSpace(pluginRoot) || string.IsNullOrWhiteSpace(pluginId)) return;
            var oldDbDir = Path.Combine(pluginRoot, "db");
            if (!Directory.Exists(oldDbDir)) return;

            string[] files;
            try { files = Directory.GetFiles(oldDbDir, "*.db", SearchOption.TopDirectoryOnly); }
            catch (Exception ex)
            {
                _logger.Warning(ex, "[LoadManager] 旧位 db 目录枚举失败，跳过首启搬库: {Dir}", oldDbDir);
                return;
            }
            if (files.Length == 0) return;

            var newDbDir = Path.Combine(DataRoot.GetDataRootPath(), pluginId);
            if (!Directory.Exists(newDbDir)) Directory.CreateDirectory(newDbDir);

            foreach (var src in files)
            {
                var fileName = Path.GetFileName(src);
                var dst = Path.Combine(newDbDir, fileName);
                // An existing file at the destination is never overwritten; the old copy stays
                // where it is.
                if (File.Exists(dst))
                {
                    _logger.Information("[LoadManager] 首启搬库跳过（新位已存在同名库）: {From} -> {To}", src, dst);
                    continue;
                }
                try
                {
                    // A failed move is logged and the remaining files are still tried.
                    File.Move(src, dst);
                    _logger.Information("[LoadManager] 首启搬库完成: {From} -> {To}", src, dst);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "[LoadManager] 首启搬库失败: {From} -> {To}", src, dst);
                }
            }
        }

        /// <summary>
        /// Builds the command allow-list for one plugin and applies it together with the
        /// user-disabled assemblies and the capability per command. It then re-verifies the command
        /// DLLs, which sets what the shadow copy may deploy.
        /// </summary>
        private void PrepareCommandPolicy(string pluginRoot, PluginManifest manifest, IReadOnlyCollection<string> grantedFlags)
        {
            if (pluginRoot == null || manifest == null) return;
            var userEnabled = TryLoadUserEnabled(manifest.PluginId, pluginRoot);

            var disabledAssemblies = new List<string>();
            // Only explicit false entries are passed on as disabled; true entries and absent names
            // count as enabled.
            foreach (var kv in userEnabled)
            {
                if (!kv.Value) disabledAssemblies.Add(kv.Key);
            }

            var catalog = TryLoadCommandCatalog(pluginRoot);
            // With no catalog, no allow-list or capabilities are applied, and the verification
            // cache is emptied so every DLL not disabled by the user is deployed.
            if (catalog == null || catalog.Commands.Count == 0)
            {
                PluginCommandPolicy.Apply(manifest.PluginId, null, disabledAssemblies, null);
                _dllVerifiedCache.Clear();
                return;
            }

            var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var capabilities = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // A command is allowed if enabled, none of its assemblies is user-disabled and its
            // capability is granted. Children are checked only when the parent passed, because
            // each failed check skips the child loop.
            foreach (var c in catalog.Commands)
            {
                if (c == null || string.IsNullOrEmpty(c.Id)) continue;
                if (!c.Enabled) continue;
                if (IsCommandAssemblyUserDisabled(c, userEnabled)) continue;
                if (!IsCommandCapabilityGranted(c, grantedFlags)) continue;
                CollectCommandCapability(c, capabilities);
                allowed.Add(c.Id);

                if (c.Children == null) continue;
                foreach (var child in c.Children)
                {
                    if (child == null || string.IsNullOrEmpty(child.Id)) continue;
                    if (!child.Enabled) continue;
                    if (IsCommandAssemblyUserDisabled(child, userEnabled)) continue;
                    if (!IsCommandCapabilityGranted(child, grantedFlags)) continue;
                    CollectCommandCapability(child, capabilities);
                    allowed.Add(child.Id);
                }
            }

            // An empty allow-list is applied as null, the same as having no catalog.
            if (allowed.Count > 0)
            {
                PluginCommandPolicy.Apply(manifest.PluginId, allowed, disabledAssemblies, capabilities);
            }
            else
            {
                PluginCommandPolicy.Apply(manifest.PluginId, null, disabledAssemblies, capabilities);
            }

            // Runs after the policy is applied; it replaces the cache that IsDllDeployAllowed
            // reads during the copy.
            RefreshDllVerification(pluginRoot, manifest.PluginId, catalog);
        }

        /// <summary>
        /// A missing or unreadable catalog is logged and becomes null, which PrepareCommandPolicy
        /// treats as no commands.
        /// </summary>
        private CommandCatalog TryLoadCommandCatalog(string pluginRoot)
        {
            try
            {
                var path = Path.Combine(pluginRoot, CommandsJsonRelativePath);
                return CommandCatalog.Load(path);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "[LoadManager] 读取命令集失败，按空目录处理（不影响插件加载）");
                return null;
            }
        }

        /// <summary>
        /// Reads the user's per-assembly switches. A missing file, empty object or read failure
        /// yields an empty map, meaning everything is enabled. Entries that are not booleans are
        /// ignored individually.
        /// </summary>
        private Dictionary<string, bool> TryLoadUserEnabled(string pluginId, string pluginRoot)
        {
            var result = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var path = Path.Combine(pluginRoot, UserEnabledFileName);
                if (!File.Exists(path)) return result;
                var text = File.ReadAllText(path);
                var parsed = MiniJson.ParseObject(text);
                if (parsed == null || parsed.Count == 0) return result;
                foreach (var kv in parsed)
                {
                    if (kv.Value is bool b) result[kv.Key] = b;
                    else _logger.Warning("[LoadManager] {PluginId} user.enabled.json 条目非布尔，忽略: {Key}", pluginId, kv.Key);
                }
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "[LoadManager] {PluginId} user.enabled.json 读取失败，按全部启用处理", pluginId);
                // Drops entries parsed before the failure, so a half-read file never disables
                // anything.
                result.Clear();
            }
            return result;
        }

        // 契约：无 capability → 放行；有 capability → 必须在授权位集合里
        private static bool IsCommandCapabilityGranted(CommandItem c, IReadOnlyCollection<string> grantedFlags)
        {
            // Flags compare case-insensitively; for example, capability "export" is granted by
            // flag "EXPORT". With a capability but null flags the command is refused.
            if (c == null || string.IsNullOrWhiteSpace(c.Capability)) return true;
            if (grantedFlags == null) return false;
            foreach (var flag in grantedFlags)
            {
                if (string.Equals(flag, c.Capability, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private static void CollectCommandCapability(CommandItem c, Dictionary<string, string> sink)
        {
            if (c == null || string.IsNullOrWhiteSpace(c.Capability) || string.IsNullOrEmpty(c.Id)) return;
            // Keyed by command id, so a later duplicate id overwrites the earlier capability.
            sink[c.Id] = c.Capability;
        }

        /// <summary>
        /// A command is off if any of its three assembly fields names an assembly the user switched
        /// off.
        /// </summary>
        private static bool IsCommandAssemblyUserDisabled(CommandItem c, Dictionary<string, bool> userEnabled)
        {
            if (c == null || userEnabled == null || userEnabled.Count == 0) return false;
            return IsAssemblyUserDisabled(userEnabled, c.Assembly)
                || IsAssemblyUserDisabled(userEnabled, c.AssemblyExcel)
                || IsAssemblyUserDisabled(userEnabled, c.AssemblyWps);
        }

        /// <summary>
        /// Only an explicit false disables; an assembly missing from the map counts as enabled.
        /// </summary>
        private static bool IsAssemblyUserDisabled(Dictionary<string, bool> userEnabled, string assembly)
        {
            if (string.IsNullOrEmpty(assembly)) return false;
            return userEnabled.TryGetValue(assembly, out var enabled) && !enabled;
        }

        /// <summary>
        /// Verifies each distinct assembly named by the catalog that exists in the bin folder, and
        /// caches pass or fail by the result's file name. Named files missing from bin are not
        /// cached, so the deploy check lets them through.
        /// </summary>
        private void RefreshDllVerification(string pluginRoot, string pluginId, CommandCatalog catalog)
        {
            // Cleared first, so the cache never keeps results from a previously loaded plugin.
            _dllVerifiedCache.Clear();
            var assemblies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in catalog.Commands)
            {
                if (c == null) continue;
                AddIfNotEmpty(assemblies, c.Assembly);
                AddIfNotEmpty(assemblies, c.AssemblyExcel);
                AddIfNotEmpty(assemblies, c.AssemblyWps);
            }
            if (assemblies.Count == 0) return;

            var binDir = Path.Combine(pluginRoot, "bin");
            var existingPaths = new List<string>();
            foreach (var fileName in assemblies)
            {
                var full = Path.Combine(binDir, fileName);
                if (File.Exists(full)) existingPaths.Add(full);
            }
            if (existingPaths.Count == 0) return;

            var results = PluginAuthenticator.VerifyAll(existingPaths, pluginRoot, null);
            foreach (var r in results)
            {
                var ok = r != null && r.Verified;
                // A null result is logged as a failure but not cached, so that file falls back to
                // being deployed.
                if (r != null) _dllVerifiedCache[r.FileName] = ok;
                if (ok)
                {
                    _logger.Information("[LoadManager] {PluginId} button DLL 验签通过: {File}",
                        pluginId, r?.FileName);
                }
                else
                {
                    _logger.Error("[LoadManager] {PluginId} button DLL 验签失败，不投放: {File}（{Error}）",
                        pluginId, r?.FileName, r?.Error);
                }
            }
        }

        private static void AddIfNotEmpty(HashSet<string> set, string assembly)
        {
            if (!string.IsNullOrWhiteSpace(assembly)) set.Add(assembly);
        }

        /// <summary>
        /// A user-disabled assembly is never deployed. A DLL with a cached signature result follows
        /// that result. Any other file is deployed.
        /// </summary>
        private bool IsDllDeployAllowed(string pluginId, string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return false;
            if (PluginCommandPolicy.IsAssemblyDisabled(pluginId, fileName)) return false;
            if (_dllVerifiedCache.TryGetValue(fileName, out var ok))
            {
                return ok;
            }
            return true;
        }
    }
}
