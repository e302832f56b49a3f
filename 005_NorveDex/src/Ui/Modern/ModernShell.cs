/*
 * Records which assemblies have opted into the modern look, and restyles a form, its buttons and
 * an optional header from ModernPalette and ModernFonts. Apply does not consult IsEnabled itself.
 * It checks only whether the palette settings are the default, and in that case changes nothing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;

namespace NorveDex.Ui.Framework.Ui.Modern
{
    /// <summary>
    /// 现代化外壳：按程序集启用；对已启用程序集中的窗体套用 ModernPalette / ModernFonts 外观
    /// （窗体底色、扁平按钮、可选标题栏）。默认主题下不改外观，与 GlobalTheme 一致。
    /// </summary>
    public static class ModernShell
    {
        private static readonly HashSet<Assembly> _enabled = new HashSet<Assembly>();

        /// <summary>为程序集启用外壳。由 HostedFormBase 静态构造调用，绝不抛出。</summary>
        public static void Enable(Assembly assembly)
        {
            if (assembly == null) return;
            try
            {
                // A HashSet ignores repeat calls, so enabling the same assembly twice has no
                // further effect.
                lock (_enabled) _enabled.Add(assembly);
            }
            catch { }
        }

        public static bool IsEnabled(Assembly assembly)
        {
            if (assembly == null) return false;
            lock (_enabled) return _enabled.Contains(assembly);
        }

        /// <summary>
        /// 套用外壳。header 为可选标题控件（null 表示无标题栏）。
        /// </summary>
        public static void Apply(Form form, Control header)
        {
            if (form == null) return;
            if (ModernPalette.Settings.IsDefault()) return;

            form.BackColor = ModernPalette.WindowBack;
            ApplyButtons(form);

            if (header != null)
            {
                header.BackColor = ModernPalette.HeaderFrom;
                header.ForeColor = ModernPalette.ButtonText;
                header.Font = ModernFonts.Title;
            }
        }

        private static void ApplyButtons(Control root)
        {
            // Every control is recursed into, not only containers, so buttons nested in panels or
            // group boxes are restyled too.
            foreach (Control c in root.Controls)
            {
                var btn = c as Button;
                if (btn != null)
                {
                    // Visual-style back colour is turned off so that the flat style and the
                    // BackColor set below take effect.
                    btn.UseVisualStyleBackColor = false;
                    btn.FlatStyle = FlatStyle.Flat;
                    btn.FlatAppearance.BorderColor = ModernPalette.BorderLine;
                    btn.FlatAppearance.MouseOverBackColor = ModernPalette.ActionHover;
                    btn.FlatAppearance.MouseDownBackColor = ModernPalette.Brand;
                    btn.BackColor = ModernPalette.Action;
                    btn.ForeColor = ModernPalette.ButtonText;
                }
                ApplyButtons(c);
            }
        }
    }
}
