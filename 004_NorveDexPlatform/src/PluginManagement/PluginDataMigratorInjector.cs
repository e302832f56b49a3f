/*
 * Sets the static PluginBase.DataMigrator inside whichever AppDomain hosts this object, since each
 * AppDomain has its own copy of a static field.
 */
using System;
using NorveDex.Platform.Contracts;

namespace NorveDex.Platform.PluginManagement
{
    /// <summary>
    /// 在插件域内设置 <see cref="PluginBase.DataMigrator"/>（PluginBase.OnLoad 自动迁移所用的委托）。
    /// </summary>
    public sealed class PluginDataMigratorInjector : MarshalByRefObject
    {
        public void Set(Action<string, string> migrator)
        {
            PluginBase.DataMigrator = migrator;
        }
    }
}
