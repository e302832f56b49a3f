/*
 * Connects the static hooks of UiWindowChannel and UiThemeBridge to this framework. Window
 * registrations become FormWindowModule entries in WindowContextBootstrap, and theme requests go
 * to GlobalTheme, ThemeBootstrap, ModernShell, FormScaleAdapter and ThemeRenderLayer. Install only
 * replaces delegates, so calling it again gives the same wiring. WindowContextBootstrap.Install
 * must already have run when registrations arrive, because registrations made before the table
 * exists are dropped. Each FormWindowModule keeps its own last modeless form, and that is the only
 * state shared between Show calls.
 */
using System;
using System.Windows.Forms;
using NorveDex.HostAbstraction.Ui;
using NorveDex.Platform.Contracts.Ui;
using NorveDex.Ui.Framework.Ui.Modern;
using NorveDex.Ui.Framework.Ui.Theme;
using NorveDex.Ui.Framework.Ui.Theme.Render;

namespace NorveDex.Ui.Framework.Ui.WindowModule
{
    /// <summary>
    /// 把 006 的 UiWindowChannel（Register/Show）接到窗口模块表，
    /// 并把 UiThemeBridge 钩子接到本框架的主题层，使 HostedFormContractBase 窗体同样吃主题。
    /// </summary>
    public static class UiWindowChannelBootstrap
    {
        public static void Install()
        {
            // Registering an id again builds a new module that replaces the old one, so a modeless
            // form the old module still had open is no longer reused and a second copy can appear.
            UiWindowChannel.RegisterImpl = (id, factory, modal) =>
                WindowContextBootstrap.Register(new FormWindowModule(id, factory, modal));
            // The owner handle becomes a context with no parameters. The result is false when the
            // id is unknown or the window table was never installed.
            UiWindowChannel.ShowImpl = (id, ownerHwnd) =>
                WindowContextBootstrap.Show(id, WindowContextBootstrap.CreateContext(ownerHwnd));

            UiThemeBridge.ApplyToForm = f => GlobalTheme.ApplyTo(f, false);
            UiThemeBridge.MarkApplied = f => ThemeBootstrap.MarkApplied(f);
            UiThemeBridge.OnFormLoaded = f =>
            {
                // The modern shell is applied only when the form's own assembly enables it, and it
                // runs before scaling; FormScaleAdapter runs for every form.
                if (ModernShell.IsEnabled(f.GetType().Assembly)) ModernShell.Apply(f, null);
                FormScaleAdapter.Apply(f);
            };
            UiThemeBridge.PaintBackground = (g, c) =>
            {
                ThemeRenderLayer.PaintBackground(g, c);
                return true;
            };
            UiThemeBridge.HandleControlAdded = e => ThemeRenderLayer.HandleControlAdded(e.Control);
        }

        /// <summary>
        /// 工厂登记的窗口：非模态时同一时刻只开一个实例，再次 Show 激活已开窗体。
        /// </summary>
        private sealed class FormWindowModule : IWindowModule
        {
            private readonly Func<Form> _factory;
            private readonly bool _modal;
            private Form _open;

            public FormWindowModule(string windowId, Func<Form> factory, bool modal)
            {
                WindowId = windowId;
                _factory = factory;
                _modal = modal;
            }

            public string WindowId { get; private set; }

            public void Show(IWindowContext context)
            {
                // A modeless form that is still open is brought to the front instead of a second
                // one being built. Closing a modeless WinForms form disposes it, so after the user
                // closes it the next Show calls the factory again.
                if (_open != null && !_open.IsDisposed)
                {
                    _open.Activate();
                    return;
                }
                if (_factory == null) return;
                var form = _factory();
                if (form == null) return;

                // A missing context or a zero owner handle shows the form without an owner.
                IWin32Window owner = context == null || context.OwnerHwnd == IntPtr.Zero
                    ? null : new HwndOwner(context.OwnerHwnd);
                if (_modal)
                {
                    // ShowDialog blocks until the dialog closes and does not dispose the form, so
                    // the using block frees it. Modal forms are never kept in _open, so each Show
                    // builds a fresh one.
                    using (form) form.ShowDialog(owner);
                    return;
                }
                _open = form;
                form.Show(owner);
            }
        }

        private sealed class HwndOwner : IWin32Window
        {
            public HwndOwner(IntPtr handle) { Handle = handle; }
            public IntPtr Handle { get; private set; }
        }
    }
}
