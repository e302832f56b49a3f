/*
 * Turns the current global theme settings into Color values and a font scale. The color properties
 * read Settings on every access, so colors follow theme changes as they happen. The Action aliases
 * reuse existing colors. ModernFonts computes its fonts once from the scale that applies when that
 * class initializes.
 */
using System.Drawing;
using NorveDex.Platform.Contracts;
using NorveDex.Ui.Framework.Ui.Theme;

namespace NorveDex.Ui.Framework.Ui.Modern
{
    /// <summary>现代化壳色板，颜色取自当前主题设置。</summary>
    public static class ModernPalette
    {
        /// <summary>
        /// Reads GlobalTheme.Current on each access. A null theme, or an exception while reading
        /// it, falls back to the default settings.
        /// </summary>
        public static ThemeSettings Settings
        {
            get
            {
                try { return GlobalTheme.Current ?? ThemeSettings.GetDefault(); }
                catch { return ThemeSettings.GetDefault(); }
            }
        }

        /// <summary>
        /// Color.FromArgb(int) unpacks a single 32-bit ARGB value, so each theme field is stored as
        /// a packed integer, alpha included.
        /// </summary>
        public static Color WindowBack
        {
            get { return Color.FromArgb(Settings.WindowBack); }
        }

        public static Color CardBack
        {
            get { return Color.FromArgb(Settings.CardBack); }
        }

        public static Color CardBorder
        {
            get { return Color.FromArgb(Settings.CardBorder); }
        }

        public static Color BorderLine
        {
            get { return Color.FromArgb(Settings.BorderLine); }
        }

        public static Color TextPrimary
        {
            get { return Color.FromArgb(Settings.TextPrimary); }
        }

        public static Color TextNormal
        {
            get { return Color.FromArgb(Settings.TextNormal); }
        }

        public static Color TextWeak
        {
            get { return Color.FromArgb(Settings.TextWeak); }
        }

        public static Color Brand
        {
            get { return Color.FromArgb(Settings.BrandPrimary); }
        }

        public static Color BrandAlt
        {
            get { return Color.FromArgb(Settings.BrandSecondary); }
        }

        public static Color HeaderFrom
        {
            get { return Color.FromArgb(Settings.HeaderFrom); }
        }

        public static Color HeaderTo
        {
            get { return Color.FromArgb(Settings.HeaderTo); }
        }

        public static Color ButtonBack
        {
            get { return Color.FromArgb(Settings.ButtonBack); }
        }

        public static Color ButtonHover
        {
            get { return Color.FromArgb(Settings.ButtonHoverBack); }
        }

        public static Color ButtonText
        {
            get { return Color.FromArgb(Settings.ButtonText); }
        }

        public static Color Selected
        {
            get { return Color.FromArgb(Settings.SelectedBack); }
        }

        public static Color RowAlt
        {
            get { return Color.FromArgb(Settings.RowAlternate); }
        }

        public static Color ErrorColor
        {
            get { return Color.FromArgb(Settings.ErrorTo); }
        }

        public static Color SuccessColor
        {
            get { return Color.FromArgb(Settings.SuccessTo); }
        }

        /// <summary>
        /// These are aliases and hold no value of their own. Action follows ButtonBack, ActionAlt
        /// follows BrandAlt and ActionHover follows ButtonHover.
        /// </summary>
        public static Color Action { get { return ButtonBack; } }
        public static Color ActionAlt { get { return BrandAlt; } }
        public static Color ActionHover { get { return ButtonHover; } }

        /// <summary>
        /// Font multiplier taken from the current settings on every read.
        /// </summary>
        public static float Scale
        {
            get { return Settings.GetFontScale(); }
        }
    }

    /// <summary>现代化壳字体，按主题字体缩放比例生成。</summary>
    public static class ModernFonts
    {
        /// <summary>
        /// Static readonly fonts are created once, when ModernFonts is first initialized. For
        /// example, a scale of 1.2 gives an 18pt bold title (15 × 1.2). A later change of scale
        /// does not resize these fonts.
        /// </summary>
        public static readonly Font Title = new Font("微软雅黑", 15F * ModernPalette.Scale, FontStyle.Bold);
        public static readonly Font Subtitle = new Font("微软雅黑", 9.5F * ModernPalette.Scale);
        public static readonly Font Section = new Font("微软雅黑", 10.5F * ModernPalette.Scale, FontStyle.Bold);
        public static readonly Font Body = new Font("微软雅黑", 9F * ModernPalette.Scale);
        public static readonly Font Bold = new Font("微软雅黑", 9F * ModernPalette.Scale, FontStyle.Bold);
        public static readonly Font Mono = new Font("Consolas", 9.5F * ModernPalette.Scale);
    }
}
