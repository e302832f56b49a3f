/*
 * Keeps the process-wide current ThemeSettings in a locked static field and persists it as JSON
 * under %AppData%\NorveDex. Initialize loads ui-theme.json, switching to ui-theme.custom.json when
 * the saved name is "custom", and pushes the result into GlobalTheme. Save updates memory and
 * GlobalTheme, writes the file, and raises ThemeChanged only after a successful write; SaveCustom
 * writes the custom file first and then goes through Save. Until Initialize or Save runs, Current
 * hands out defaults.
 */
using System;
using System.IO;
using Serilog;
using NorveDex.Platform.Contracts;
using NorveDex.Ui.Framework.Ui.Theme;

namespace NorveDex.Platform.Theme
{
    /// <summary>
    /// 用户主题设置 UI 管理器。负责：
    ///  - 访问 %AppData%\NorveDex\ui-theme.json
    ///  - 读/写/重置
    ///  - 将保存后的设置推进 GlobalTheme 以驱动新开启的 Form
    /// </summary>
    public static class ThemeSettingsManager
    {
        /// <summary>
        /// Guards _current and the writes to both JSON files.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private static ThemeSettings _current;
        private static string _configPath;
        private static string _customConfigPath;

        /// <remarks>
        /// 已存在的 Form 不会自动刷新：请在开启新 Form 时由调用方显式设置 StartPosition / 应用主题。
        /// 这里也可以订阅此事件做动态刷新（当前版本保守不自动回调现有 Form）。
        /// </remarks>
        public static event Action<ThemeSettings> ThemeChanged;

        /// <summary>
        /// The path is computed on first access and cached for the life of the process.
        /// </summary>
        private static string ConfigPath
        {
            get
            {
                if (_configPath == null)
                {
                    var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    var dir = Path.Combine(appData, "NorveDex");
                    _configPath = Path.Combine(dir, "ui-theme.json");
                }
                return _configPath;
            }
        }

        /// <summary>
        /// Before Initialize or any Save, _current is null and callers get
        /// ThemeSettings.GetDefault() instead.
        /// </summary>
        public static ThemeSettings Current
        {
            get
            {
                lock (SyncRoot)
                    return _current ?? ThemeSettings.GetDefault();
            }
        }

        public static string CurrentJson
        {
            get
            {
                lock (SyncRoot)
                {
                    return (_current ?? ThemeSettings.GetDefault()).ToJson();
                }
            }
        }

        /// <summary>
        /// 磁盘损坏直接返回默认；初始化后安装主题引导。
        /// </summary>
        public static void Initialize()
        {
            lock (SyncRoot)
            {
                // TryLoadFromDisk falls back to the default theme for a missing or unreadable
                // file; a saved name of "custom", in any case, switches to the custom file, and
                // the loaded theme is kept if that file is missing or bad.
                _current = TryLoadFromDisk();
                // 如果用户选择的是自定义主题，从 ui-theme.custom.json 覆盖
                if (_current != null && string.Equals(_current.Name, "custom", StringComparison.OrdinalIgnoreCase))
                {
                    var custom = LoadCustom();
                    if (custom != null)
                        _current = custom;
                }
                GlobalTheme.SetCurrent(_current);
                ThemeBootstrap.Install();
            }
        }

        /// <summary>写入 ui-theme.json 并刷新 GlobalTheme，如果成功后发 ThemeChanged。</summary>
        public static bool Save(ThemeSettings settings)
        {
            if (settings == null) return false;
            var success = false;
            lock (SyncRoot)
            {
                // Memory and GlobalTheme change before the write, so a failed write leaves the new
                // theme in effect for this process while returning false and raising no
                // ThemeChanged.
                _current = settings;
                GlobalTheme.SetCurrent(settings);
                try
                {
                    var dir = Path.GetDirectoryName(ConfigPath);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                        Directory.CreateDirectory(dir);
                    File.WriteAllText(ConfigPath, settings.ToJson());
                    Log.Information("[Theme] 主题已保存 Name={Name} Path={Path}", settings.Name, ConfigPath);
                    success = true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "[Theme] 保存 ui-theme.json 失败 Path={Path}", ConfigPath);
                }
            }
            // Raised after the lock is released, so handlers such as ThemeService's broadcast run
            // without holding SyncRoot.
            if (success) ThemeChanged?.Invoke(settings);
            return success;
        }

        public static void ResetToDefault()
        {
            // Goes through Save, so the default is written to ui-theme.json and ThemeChanged fires
            // on success; the result is discarded.
            Save(ThemeSettings.GetDefault());
        }

        private static string CustomConfigPath
        {
            get
            {
                if (_customConfigPath == null)
                {
                    var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    var dir = Path.Combine(appData, "NorveDex");
                    _customConfigPath = Path.Combine(dir, "ui-theme.custom.json");
                }
                return _customConfigPath;
            }
        }

        /// <summary>保存用户自定义主题到 custom 文件，并切换到自定义主题。</summary>
        public static bool SaveCustom(ThemeSettings settings)
        {
            if (settings == null) return false;
            // The caller's object is changed in place. The same JSON then lands in both files: the
            // custom file here, and ui-theme.json through Save, whose "custom" name makes
            // Initialize read the custom file on the next start.
            if (!string.Equals(settings.Name, "custom", StringComparison.OrdinalIgnoreCase))
                settings.Name = "custom";
            settings.IsCustomized = true;

            lock (SyncRoot)
            {
                try
                {
                    var dir = Path.GetDirectoryName(CustomConfigPath);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                        Directory.CreateDirectory(dir);
                    File.WriteAllText(CustomConfigPath, settings.ToJson());
                    Log.Information("[Theme] 自定义主题已保存 Path={Path}", CustomConfigPath);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "[Theme] 保存 ui-theme.custom.json 失败 Path={Path}", CustomConfigPath);
                    // A failed custom write returns before Save, so the current theme and
                    // GlobalTheme stay unchanged.
                    return false;
                }
            }

            // 调用 Save 切换当前主题为 custom
            return Save(settings);
        }

        /// <summary>读取自定义主题，失败返回 null（由调用方回退预设）。</summary>
        public static ThemeSettings LoadCustom()
        {
            try
            {
                if (!File.Exists(CustomConfigPath))
                    return null;
                var json = File.ReadAllText(CustomConfigPath);
                // Any failure, including a parse error, is logged and yields null; a missing file
                // yields null without logging.
                var settings = ThemeSettings.FromJson(json);
                if (string.IsNullOrEmpty(settings.Name))
                    settings.Name = "custom";
                settings.IsCustomized = true;
                Log.Information("[Theme] 读取自定义主题成功 Path={Path}", CustomConfigPath);
                return settings;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[Theme] ui-theme.custom.json 损坏或非法，忽略 Path={Path}", CustomConfigPath);
                return null;
            }
        }
        /// <summary>
        /// 根据预设名称返回主题。
        /// </summary>
        public static ThemeSettings CreatePreset(string name)
        {
            return ThemeSettings.CreatePreset(name);
        }

        /// <summary>
        /// 把当前主题立即应用到所有已打开的 Form（排除指定的 Form）。
        /// 用于用户保存主题但不想重启应用时生效。
        /// </summary>
        public static void ReapplyToOpenForms(System.Windows.Forms.Form exclude)
        {
            // The theme is read once, so every form gets the same settings; forms are touched
            // directly, so this belongs on the UI thread.
            var theme = Current;
            if (theme == null) return;
            var openForms = System.Windows.Forms.Application.OpenForms;
            if (openForms == null || openForms.Count == 0) return;
            // 先拷贝一份，避免枚举中修改集合导致异常
            var forms = new System.Windows.Forms.Form[openForms.Count];
            for (int i = 0; i < openForms.Count; i++)
                forms[i] = openForms[i];
            foreach (var form in forms)
            {
                if (form == null || form == exclude) continue;
                GlobalTheme.ApplyTo(form, theme, true);
                form.Refresh();
            }
        }

        private static ThemeSettings TryLoadFromDisk()
        {
            try
            {
                // A missing file is not treated as an error: the default is returned without a
                // warning.
                if (!File.Exists(ConfigPath))
                    return ThemeSettings.GetDefault();
                var json = File.ReadAllText(ConfigPath);
                var settings = ThemeSettings.FromJson(json);
                Log.Information("[Theme] 读取 ui-theme.json 成功 Name={Name}", settings.Name);
                return settings;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[Theme] ui-theme.json 损坏或非法，回退默认主题 Path={Path}", ConfigPath);
                return ThemeSettings.GetDefault();
            }
        }
    }
}
