/*
 * Builds a fixed directory layout for one plugin: nine subfolders under the plugin root, plus a
 * per-plugin DataDir under the shared root that DataRoot.GetDataRootPath returns. The constructor
 * computes every path and then creates each folder, so constructing an instance touches the disk
 * and can throw on IO errors. The Get*FilePath helpers only join a file name to a folder and do
 * not check that the file exists. [Serializable] lets an instance be marshalled by value across
 * AppDomain boundaries.
 */
using System;
using System.IO;

namespace NorveDex.Platform.Contracts
{
    /// <summary>
    /// 宿主注入给插件的插件目录上下文。
    /// 自动创建标准子目录，并暴露路径访问属性。
    /// </summary>
    [Serializable]
    public class PluginContext : IPluginContext
    {
        /// <summary>
        /// 插件唯一标识
        /// </summary>
        public string PluginId { get; }

        /// <summary>
        /// 插件根目录绝对路径
        /// </summary>
        public string PluginRoot { get; }

        /// <summary>
        /// 插件可执行文件目录
        /// </summary>
        public string BinDir { get; }

        /// <summary>
        /// 配置文件目录
        /// </summary>
        public string ConfigDir { get; }

        /// <summary>
        /// 授权与密钥文件目录
        /// </summary>
        public string LicenseDir { get; }

        /// <summary>
        /// 资源文件目录
        /// </summary>
        public string AssetsDir { get; }

        /// <summary>
        /// 运行时数据目录
        /// </summary>
        public string RuntimeDir { get; }

        /// <summary>
        /// 日志目录
        /// </summary>
        public string LogsDir { get; }

        /// <summary>
        /// 缓存目录
        /// </summary>
        public string CacheDir { get; }

        /// <summary>
        /// 临时文件目录
        /// </summary>
        public string TempDir { get; }

        /// <summary>
        /// 数据库文件目录（插件根目录下的 db，兼容保留）。
        /// </summary>
        public string DbDir { get; }

        /// <summary>
        /// 统一数据根目录（由 DataRoot.GetDataRootPath() 提供）。
        /// </summary>
        public string DataRoot { get; }

        /// <summary>
        /// 当前插件在数据根下的数据目录（{DataRoot}\{PluginId}）。
        /// </summary>
        public string DataDir { get; }

        /// <summary>
        /// 用宿主提供的路径初始化上下文
        /// </summary>
        public PluginContext(string pluginId, string pluginRoot)
        {
            // Blank or whitespace ids and roots are rejected before any path is built, so bad
            // input creates no folders.
            if (string.IsNullOrWhiteSpace(pluginId))
                throw new ArgumentException("PluginId 不能为空", nameof(pluginId));
            if (string.IsNullOrWhiteSpace(pluginRoot))
                throw new ArgumentException("PluginRoot 不能为空", nameof(pluginRoot));

            PluginId    = pluginId;
            PluginRoot  = pluginRoot;
            // Path.Combine keeps a relative root relative, so with a relative pluginRoot every
            // derived folder resolves against the process's current directory.
            BinDir      = Path.Combine(PluginRoot, "bin");
            ConfigDir   = Path.Combine(PluginRoot, "config");
            LicenseDir  = Path.Combine(PluginRoot, "license");
            AssetsDir   = Path.Combine(PluginRoot, "assets");
            RuntimeDir  = Path.Combine(PluginRoot, "runtime");
            LogsDir     = Path.Combine(PluginRoot, "logs");
            CacheDir    = Path.Combine(PluginRoot, "cache");
            TempDir     = Path.Combine(PluginRoot, "temp");
            DbDir       = Path.Combine(PluginRoot, "db");   // 兼容保留
            // 数据根与 exe、授权解耦
            DataRoot    = NorveDex.Platform.Contracts.Data.DataRoot.GetDataRootPath();
            // DataDir is named by pluginId under the shared root, so two contexts with the same id
            // share one data folder.
            DataDir     = Path.Combine(DataRoot, pluginId);

            // Folders are created on every construction; existing ones are left as they are.
            EnsureDirectory(PluginRoot);
            EnsureDirectory(BinDir);
            EnsureDirectory(ConfigDir);
            EnsureDirectory(LicenseDir);
            EnsureDirectory(AssetsDir);
            EnsureDirectory(RuntimeDir);
            EnsureDirectory(LogsDir);
            EnsureDirectory(CacheDir);
            EnsureDirectory(TempDir);
            EnsureDirectory(DbDir);
            EnsureDirectory(DataDir);
        }

        /// <summary>
        /// 获取配置目录下指定文件的完整路径
        /// </summary>
        /// <param name="name">文件名（不含路径）</param>
        public string GetConfigFilePath(string name)
        {
            // Only a blank name is rejected; the returned path need not exist yet.
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("文件名不能为空", nameof(name));
            return Path.Combine(ConfigDir, name);
        }

        /// <summary>
        /// 获取资源目录下指定文件的完整路径
        /// </summary>
        /// <param name="name">文件名（不含路径）</param>
        public string GetAssetFilePath(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("文件名不能为空", nameof(name));
            return Path.Combine(AssetsDir, name);
        }

        /// <summary>
        /// 获取运行时目录下指定文件的完整路径
        /// </summary>
        /// <param name="name">文件名（不含路径）</param>
        public string GetRuntimeFilePath(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("文件名不能为空", nameof(name));
            return Path.Combine(RuntimeDir, name);
        }

        /// <summary>
        /// CreateDirectory also creates any missing parent folders, so the order of the calls above
        /// does not matter.
        /// </summary>
        private static void EnsureDirectory(string path)
        {
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
        }
    }
}
