/*
 * Implements IDataPackager by creating a fresh DataPackExport or DataPackImport for each call,
 * bound to a data root and an add-in version fixed at construction. Cancellation and argument
 * errors pass through unchanged. Any other failure is rethrown as InvalidOperationException,
 * carrying the inner exception and a localized failure prefix in its message.
 */
using System;
using System.Reflection;
using NorveDex.Platform.Contracts.Data;

namespace NorveDex.Platform.State
{
    /// <summary>
    /// 数据导入导出的包装实现。
    /// 负责为 DataPackExport/DataPackImport 提供 DataRoot 与插件版本。
    /// </summary>
    public sealed class DataPackager : IDataPackager
    {
        private readonly string _dataRoot;
        private readonly string _addinVersion;

        /// <summary>
        /// The default constructor uses DataRoot's path and this assembly's version, resolved once
        /// per instance.
        /// </summary>
        public DataPackager() : this(DataRoot.GetDataRootPath(), ResolveAddinVersion(typeof(DataPackager).Assembly)) { }

        /// <summary>
        /// The values are stored as given; nothing is validated here.
        /// </summary>
        public DataPackager(string dataRoot, string addinVersion)
        {
            _dataRoot = dataRoot;
            _addinVersion = addinVersion;
        }

        public string Export(string databaseName, string destDirectory)
        {
            try
            {
                var exporter = new DataPackExport(_dataRoot, _addinVersion);
                // Passes an empty token, so this overload cannot be cancelled.
                return exporter.Export(databaseName, destDirectory, default(System.Threading.CancellationToken));
            }
            catch (OperationCanceledException)
            {
                // 用户主动取消：保留语义以便调用方分别处理
                throw;
            }
            catch (ArgumentException)
            {
                // 入参非法：保持原语义
                throw;
            }
            catch (Exception ex)
            {
                // Wrapping keeps the original as InnerException and gives callers one exception
                // type for every other failure.
                throw new System.InvalidOperationException("数据导出失败：" + ex.Message, ex);
            }
        }

        public string Export(string databaseName, string destDirectory, System.Threading.CancellationToken ct)
        {
            try
            {
                var exporter = new DataPackExport(_dataRoot, _addinVersion);
                return exporter.Export(databaseName, destDirectory, ct);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (ArgumentException)
            {
                // ArgumentNullException and ArgumentOutOfRangeException derive from
                // ArgumentException, so they pass through here as well.
                throw;
            }
            catch (Exception ex)
            {
                throw new System.InvalidOperationException("数据导出失败：" + ex.Message, ex);
            }
        }

        public string Import(string zipPath)
        {
            try
            {
                // Import takes only the data root; the add-in version is not passed to the
                // importer.
                var importer = new DataPackImport(_dataRoot);
                return importer.ImportInto(zipPath, default(System.Threading.CancellationToken));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (ArgumentException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new System.InvalidOperationException("数据导入失败：" + ex.Message, ex);
            }
        }

        public string Import(string zipPath, System.Threading.CancellationToken ct)
        {
            try
            {
                var importer = new DataPackImport(_dataRoot);
                return importer.ImportInto(zipPath, ct);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (ArgumentException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new System.InvalidOperationException("数据导入失败：" + ex.Message, ex);
            }
        }

        private static string ResolveAddinVersion(Assembly assembly)
        {
            var aiv = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            var raw = aiv != null ? aiv.InformationalVersion : null;
            if (string.IsNullOrWhiteSpace(raw))
            {
                raw = assembly.GetName().Version != null ? assembly.GetName().Version.ToString() : "0.0.0.0";
            }
            return raw;
        }
    }
}
