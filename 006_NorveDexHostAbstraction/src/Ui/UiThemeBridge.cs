/*
 * Static delegate slots that a UI shell fills in, plus a Form base class that calls them at
 * lifecycle points. Each bridge method copies its delegate to a local, returns when the delegate
 * or argument is null, and swallows exceptions, so an unset or failing shell leaves the form
 * running as usual. HostedFormContractBase applies the theme when its handle is created and again
 * on Load, passes ControlAdded events on, and lets the shell paint the background first. It skips
 * all of these at design time.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using NorveDex.HostAbstraction.Com;
using NorveDex.Platform.Contracts;

namespace NorveDex.HostAbstraction.Ui
{
    /// <summary>主题链路桥：HostAbstraction 自身不直接改窗体内部结构，只向壳层转发事件。
    /// ApplyTheme（全局皮肤）· MarkFormApplied/FormLoaded（皮肤合同）·
    /// TryPaintBackground（组件透明背景）。未桥接时 no-op，不阻断宿主窗体流程。</summary>
    public static class UiThemeBridge
    {
        /// <summary>
        /// Plain public static fields: assigning one replaces the earlier handler for every form,
        /// and setting it to null turns that step off.
        /// </summary>
        public static Action<Form> ApplyToForm;
        public static Action<Form> MarkApplied;
        public static Action<Form> OnFormLoaded;
        public static Func<Graphics, Control, bool> PaintBackground;
        public static Action<ControlEventArgs> HandleControlAdded;

        public static void ApplyTheme(Form form)
        {
            // Reading into a local means a concurrent reset to null cannot land between the null
            // check and the call.
            var fn = ApplyToForm;
            if (fn == null || form == null) return;
            try { fn(form); }
            catch { /* 宿主窗体流程不能被 UI 壳阻断 */ }
        }

        public static void MarkFormApplied(Form form)
        {
            var fn = MarkApplied;
            if (fn == null || form == null) return;
            try { fn(form); }
            catch { }
        }

        public static void FormLoaded(Form form)
        {
            var fn = OnFormLoaded;
            if (fn == null || form == null) return;
            try { fn(form); }
            catch { }
        }

        /// <summary>组件透明背景：返回 true 表示已由壳层绘制。</summary>
        public static bool TryPaintBackground(Graphics g, Control control)
        {
            var fn = PaintBackground;
            if (fn == null || g == null || control == null) return false;
            // A throwing painter counts as not painted, so the caller falls back to default
            // background painting.
            try { return fn(g, control); }
            catch { return false; }
        }

        public static void OnControlAdded(ControlEventArgs e)
        {
            var fn = HandleControlAdded;
            if (fn == null || e == null) return;
            try { fn(e); }
            catch { }
        }
    }

    /// <summary>宿主窗口基类：
    /// 只负责「接住系统生命周期」并委托 UiThemeBridge，不承载业务状态。
    ///   - OnLoad / OnHandleCreated 时触发全局皮肤
    ///   - 新组件加入 ControlAdded 后继续吃同一份皮肤
    ///   - 背景绘制先交给 PaintBackground 委托
    /// ApplyThemeNow() = 公开入口 UiThemeBridge.ApplyTheme。</summary>
    public class HostedFormContractBase : Form
    {
        /// <summary>宿主原生窗口句柄：窗体 owner 一律由共享层继承，
        /// 业务代码不得硬编码当前是哪个软件。</summary>
        protected IntPtr OwnerHwnd { get; set; }
        /// <summary>与全项目一致的界面字号 9（微软雅黑）。</summary>
        public static readonly Font UiFont = new Font("微软雅黑", 9F);

        /// <summary>
        /// SetStyle applies in the designer too, while the ControlAdded hook is attached only at
        /// run time.
        /// </summary>
        public HostedFormContractBase()
        {
            // AllPaintingInWmPaint + OptimizedDoubleBuffer：统一在基类吞掉擦白消息，避免闪白。
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            if (IsDesignTime) return;
            // ControlAdded fires for controls added directly to this form's Controls collection;
            // controls added inside child containers do not raise it here.
            ControlAdded += OnBaseContractControlAdded;
        }

        /// <summary>Load 落地前立即吃皮肤（防闪白）。</summary>
        protected void ApplyThemeNow()
        {
            if (IsDesignTime) return;
            UiThemeBridge.ApplyTheme(this);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            // base.OnHandleCreated runs first, so the handle exists before the shell touches the
            // form.
            base.OnHandleCreated(e);
            if (IsDesignTime) return;
            // Handle 刚建窗即切肤，避免「先白一下再换主题」
            UiThemeBridge.ApplyTheme(this);
            UiThemeBridge.MarkFormApplied(this);
        }

        protected override void OnLoad(EventArgs e)
        {
            // base.OnLoad raises the Load event, so Load subscribers run before the theme is
            // applied again and FormLoaded is sent.
            base.OnLoad(e);
            if (IsDesignTime) return;
            // 1) 全局皮肤
            UiThemeBridge.ApplyTheme(this);
            UiThemeBridge.MarkFormApplied(this);
            // 2) 窗体加载完成通知
            UiThemeBridge.FormLoaded(this);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (IsDesignTime) { base.OnPaintBackground(e); return; }
            // When the shell reports it painted, default background painting is skipped entirely.
            if (UiThemeBridge.TryPaintBackground(e.Graphics, this)) return;
            base.OnPaintBackground(e);
        }

        /// <summary>「逐级染字号」：根控件先定 Font，
        /// 再逐级下沉。用于组件级 Apply（采集框等）。</summary>
        protected void ApplyUiFont(Control root)
        {
            // Walks the tree depth-first with an explicit stack, giving every descendant the same
            // shared Font instance.
            if (root == null) return;
            root.Font = UiFont;
            var stack = new System.Collections.Generic.Stack<Control>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                Control c = stack.Pop();
                c.Font = UiFont;
                foreach (Control child in c.Controls) stack.Push(child);
            }
        }

        private void OnBaseContractControlAdded(object sender, ControlEventArgs e)
        {
            if (IsDesignTime) return;
            UiThemeBridge.OnControlAdded(e);
        }

        /// <summary>设计器/编辑态：画布上不触发皮肤与透明背景绘制。</summary>
        private static bool IsDesignTime
        {
            get
            {
                try
                {
                    // Design time means either a non-runtime license usage mode or a process
                    // command line containing any of the listed substrings, compared
                    // case-insensitively.
                    if (LicenseManager.UsageMode != LicenseUsageMode.Runtime) return true;
                    string commandLine = Environment.CommandLine;
                    if (commandLine == null) return false;
                    return commandLine.IndexOf("devenv", StringComparison.OrdinalIgnoreCase) >= 0
                        || commandLine.IndexOf("designer", StringComparison.OrdinalIgnoreCase) >= 0
                        || commandLine.IndexOf("xdesproc", StringComparison.OrdinalIgnoreCase) >= 0
                        || commandLine.IndexOf("wdguest", StringComparison.OrdinalIgnoreCase) >= 0;
                }
                catch { return false; }
            }
        }
    }
}
