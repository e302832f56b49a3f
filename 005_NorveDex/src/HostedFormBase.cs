/*
 * Base form for hosted windows. At runtime it applies the global theme at several points: from
 * derived constructors through ApplyThemeNow, on handle creation and again on Load. It routes
 * background painting and newly added child controls to the theme render layer. When the type
 * first loads, a static constructor registers an AssemblyResolve handler. That handler looks for
 * missing NorveDex.* assemblies by simple name in several directories. Every runtime step is
 * skipped when the design-time check reports a designer context.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using NorveDex.Ui.Framework.Ui.Modern;
using NorveDex.Ui.Framework.Ui.Theme;
using NorveDex.Ui.Framework.Ui.Theme.Render;

namespace NorveDex.Ui.Framework
{
    /// <summary>
    /// 插件窗体基类：
    ///   · 设计器：跳过所有运行时动作，保证可继承/预览；
    ///   · 运行时：应用主题与现代化外壳，并为 NorveDex.* 程序集注册解析。
    /// </summary>
    public class HostedFormBase : Form
    {
        /// <summary>
        /// 统一的中文 UI 字体（微软雅黑 9pt）。
        /// </summary>
        public static readonly Font UiFont = new Font("微软雅黑", 9f);

        #region 系列工具方法

        /// <summary>
        /// 将当前全局主题应用至本窗体与其所有已存在控件（设计时跳过）。
        /// </summary>
        protected void ApplyThemeNow()
        {
            // Derived constructors call this right after InitializeComponent, so controls created
            // there are themed before the handle exists.
            if (IsDesignTime)
            {
                return;
            }
            GlobalTheme.ApplyTo(this, false);
        }

        #endregion

        #region 生命周期

        /// <summary>
        /// GetType() is the derived form's type, so the shell check uses the assembly where that
        /// form is declared, not this base assembly. An exception from the shell is swallowed and
        /// the form still loads.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (IsDesignTime)
            {
                return;
            }

            GlobalTheme.ApplyTo(this, false);
            ThemeBootstrap.MarkApplied(this);

            // 若窗体所在程序集已启用现代化外壳，则套用外壳。
            try
            {
                if (ModernShell.IsEnabled(GetType().Assembly))
                {
                    ModernShell.Apply(this, null);
                }
            }
            catch
            {
                // 外壳套用失败不影响窗体使用。
            }
        }

        /// <summary>
        /// At runtime the base method is not called, so the theme layer alone paints the
        /// background.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // 设计时使用默认背景绘制。
            if (IsDesignTime)
            {
                base.OnPaintBackground(e);
                return;
            }

            // 运行时由主题渲染层绘制背景。
            ThemeRenderLayer.PaintBackground(e.Graphics, this);
        }

        #endregion

        #region Programmatic Helpers

        /// <summary>
        /// Walks the whole control tree with an explicit stack instead of recursion, setting UiFont
        /// on the root and on every descendant.
        /// </summary>
        protected void ApplyUiFont(Control root)
        {
            root.Font = UiFont;
            var stack = new Stack<Control>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var c = stack.Pop();
                c.Font = UiFont;
                foreach (Control child in c.Controls)
                {
                    stack.Push(child);
                }
            }
        }

        #endregion

        #region Design-Time Definition

        /// <summary>
        /// 宿主所有者窗口句柄。
        /// </summary>
        protected IntPtr OwnerHwnd { get; set; }

        /// <summary>
        /// 设计器上下文检测。
        /// </summary>
        private static bool IsDesignTime
        {
            get { return IsDesignToolContext(); }
        }

        /// <summary>
        /// Two checks decide design time: the LicenseManager usage mode, and otherwise a substring
        /// search of the process command line. If either check throws, the method answers
        /// "runtime".
        /// </summary>
        private static bool IsDesignToolContext()
        {
            try
            {
                if (LicenseManager.UsageMode != LicenseUsageMode.Runtime)
                {
                    return true;
                }
                string cmd = Environment.CommandLine;
                if (cmd == null)
                {
                    return false;
                }
                // The match is a case-insensitive substring test anywhere in the command line. For
                // example, any path containing "designer" counts as design time.
                return cmd.IndexOf("devenv", StringComparison.OrdinalIgnoreCase) >= 0
                    || cmd.IndexOf("designer", StringComparison.OrdinalIgnoreCase) >= 0
                    || cmd.IndexOf("xdesproc", StringComparison.OrdinalIgnoreCase) >= 0
                    || cmd.IndexOf("wdguest", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                // 无法判断时按运行时处理。
                return false;
            }
        }

        #endregion

        #region 主题基础结构

        /// <summary>
        /// Double buffering is set in every context. The ControlAdded hook is attached only at
        /// runtime. ControlAdded fires only for controls added directly to the form, not for those
        /// added inside its child containers.
        /// </summary>
        protected HostedFormBase()
        {
            // 启用双缓冲绘制，减少闪烁。
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

            if (IsDesignTime)
            {
                return;
            }

            // --- 附加主题基础结构 ---
            ControlAdded += OnBaseControlAdded;
        }

        /// <summary>
        /// 运行时 ControlAdded 代理
        /// </summary>
        private static void OnBaseControlAdded(object sender, ControlEventArgs e)
        {
            if (IsDesignTime)
            {
                return;
            }

            ThemeRenderLayer.HandleControlAdded(e.Control);
        }

        /// <summary>
        /// 句柄创建后应用主题。
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            // The handle is usually created before Load, so this themes the form once here and
            // once more in OnLoad.
            base.OnHandleCreated(e);
            if (IsDesignTime)
            {
                return;
            }

            GlobalTheme.ApplyTo(this, false);
            ThemeBootstrap.MarkApplied(this);
        }
        #endregion

        #region 程序集解析
        /// <summary>
        /// A static constructor runs once per AppDomain before the type is first used, so the
        /// resolve handler is registered once however many forms are created.
        /// </summary>
        static HostedFormBase()
        {
            // 注册 NorveDex.* 程序集解析。
            AppDomain.CurrentDomain.AssemblyResolve += OnResolveNorveDex;

            // 为本程序集启用现代化外壳。
            ModernShell.Enable(typeof(HostedFormBase).Assembly);
        }

        /// <summary>
        /// 在本程序集目录、应用基目录及已加载的 NorveDex.* 程序集所在目录中查找所需的 NorveDex.* 程序集。
        /// </summary>
        private static Assembly OnResolveNorveDex(object sender, ResolveEventArgs args)
        {
            // Only the simple name is used, and version and culture are ignored. For
            // "NorveDex.Platform.Contracts, Version=…" the file probed is
            // NorveDex.Platform.Contracts.dll in each directory.
            var an = new AssemblyName(args.Name);
            // Only NorveDex.* names are handled, case-sensitive. Returning null leaves other names
            // to other handlers or the normal load failure.
            if (string.IsNullOrEmpty(an.Name) || !an.Name.StartsWith("NorveDex.", StringComparison.Ordinal))
            {
                return null;
            }

            // Probe order: first this assembly's folder, then the application base directory, then
            // the folders of loaded NorveDex.* assemblies. Duplicates keep their first position.
            var dirs = new List<string>();
            AddProbeDir(dirs, GetAsmDir(typeof(HostedFormBase).Assembly));
            AddProbeDir(dirs, SafeBaseDirectory());

            // 追加已加载的 NorveDex.* 程序集所在目录。
            Assembly[] all;
            try { all = AppDomain.CurrentDomain.GetAssemblies(); }
            catch { all = Array.Empty<Assembly>(); }

            foreach (var a in all)
            {
                var asmName = SafeAsmName(a);
                if (asmName == null || !asmName.StartsWith("NorveDex.", StringComparison.Ordinal))
                {
                    continue;
                }
                AddProbeDir(dirs, GetAsmDir(a));
            }

            // The first directory whose file exists and loads wins. Missing files and load
            // exceptions move on to the next directory.
            foreach (var dir in dirs)
            {
                var candidate = Path.Combine(dir, an.Name + ".dll");
                if (!File.Exists(candidate))
                {
                    continue;
                }
                try
                {
                    return Assembly.LoadFrom(candidate);
                }
                catch
                {
                    // 加载失败时继续尝试下一个目录。
                }
            }

            // Returning null here lets the runtime report the normal load failure.
            return null;
        }

        /// <summary>
        /// Null, empty and non-existent directories are skipped. Duplicates are found with
        /// List.Contains, which compares strings exactly and so is case-sensitive.
        /// </summary>
        private static void AddProbeDir(List<string> dirs, string dir)
        {
            if (string.IsNullOrEmpty(dir))
            {
                return;
            }

            if (!Directory.Exists(dir))
            {
                return;
            }

            if (dirs.Contains(dir))
            {
                return;
            }

            dirs.Add(dir);
        }

        /// <summary>
        /// An assembly without a file location, such as one loaded from bytes, gives an empty
        /// Location and yields null. A Location call that throws also yields null.
        /// </summary>
        private static string GetAsmDir(Assembly a)
        {
            try
            {
                var loc = a.Location;
                return string.IsNullOrEmpty(loc) ? null : Path.GetDirectoryName(loc);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null instead of throwing, so one unreadable assembly does not stop the probing
        /// loop.
        /// </summary>
        private static string SafeAsmName(Assembly a)
        {
            try
            {
                var an = a.GetName();
                return an == null ? null : an.Name;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// If the base directory cannot be read, null is returned and AddProbeDir skips it.
        /// </summary>
        private static string SafeBaseDirectory()
        {
            try
            {
                return AppDomain.CurrentDomain.BaseDirectory;
            }
            catch
            {
                return null;
            }
        }
        #endregion
    }
}
