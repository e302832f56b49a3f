/*
 * Base class for commands. CanExecute says yes unless it is overridden, and Execute by default
 * returns a three-line placeholder text rather than doing work. That text is built from the Source
 * value of a ToolCommandAttribute found on the concrete runtime type by reflection. Derived
 * classes override Execute and can reuse BuildPending or Pending for entries not yet implemented.
 */
using System;
using System.Reflection;

namespace NorveDex.HostAbstraction.Commands
{
    /// <summary>命令基类（来自 ToolCommandBase 模板）。
    /// 业务类继承本类、重写 Execute。
    /// 【占位】Execute 默认实现不向 UI 弹窗，而是返回
    /// 基于 Source 字段构造的「待移植清单」文本，由调用方负责提示。</summary>
    public abstract class ToolCommandBase : IToolCommand
    {
        /// <summary>决定命令是否可执行（默认 true）。</summary>
        public virtual bool CanExecute(IToolCommandHost ctx)
        {
            return true;
        }

        /// <summary>执行业务。默认返回待移植文案；派生类重写。</summary>
        public virtual string Execute(IToolCommandHost ctx)
        {
            return BuildPending(GetSource());
        }

        /// <summary>读取本命令登记的 VBA 源路径（供 Execute 调用）；
        /// 未登记 Source 时返回 null。</summary>
        public string GetSource()
        {
            try
            {
                // GetType() gives the runtime subclass, and both the false argument and
                // Inherited=false mean only an attribute placed directly on that class counts. A
                // subclass of an attributed command that has no attribute of its own gets null
                // here.
                var attr = GetType().GetCustomAttribute<ToolCommandAttribute>(false);
                return attr == null ? null : attr.Source;
            }
            catch { return null; }
        }

        /// <summary>命令未实现时的提示文本（保持向后兼容的「桩」语义）。</summary>
        protected static string Pending(IToolCommandHost ctx, string source)
        {
            // ctx is not used; the result depends only on source.
            return BuildPending(source);
        }

        /// <summary>纯静态构造：返回「待移植清单」三行字面文本。</summary>
        public static string BuildPending(string source)
        {
            // A null or empty source is replaced by the fixed marker text. The three lines are
            // joined with CRLF and there is no trailing line break.
            var s = string.IsNullOrEmpty(source) ? "(未登记源路径)" : source;
            return "【待移植】该命令的业务逻辑尚未实现。" + "\r\n"
                 + "源路径：" + s + "\r\n"
                 + "请打开 Guiding/docs/VBA全量移植架构/移植填空清单.md 按对应条目逐条填空移植。";
        }
    }

    /// <summary>命令静态元数据：命令 Id/Name/Category/Icon + VBA 源路径。</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class ToolCommandAttribute : Attribute
    {
        /// <summary>
        /// Id can be set only through this constructor, while the other properties are optional
        /// named arguments.
        /// </summary>
        public ToolCommandAttribute(string id)
        {
            Id = id;
        }
        /// <summary>命令稳定 Id，对应 CommandRegistry.json 中的 id；
        /// UI 事件 → 命令的唯一映射键（禁止用按钮标题硬映射）。</summary>
        public string Id { get; private set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public string Icon { get; set; }
        /// <summary>VBA 中权威实现的相对路径。</summary>
        public string Source { get; set; }
    }
}
