/*
 * Turns the ARGB integers stored in ThemeSettings into Color values, one accessor per theme role.
 * A null settings object is replaced by the defaults, so every accessor always returns a color. It
 * also provides helpers to blend two colors, clamp and apply an alpha, and choose a striped row
 * background by index; the owner-draw rows use that striping.
 */
using System.Drawing;
using NorveDex.Platform.Contracts;

namespace NorveDex.Ui.Framework.Ui.Theme.Render
{
    public static class ThemePalette
    {
        /// <summary>
        /// Every accessor passes through this, so callers may hand in a null settings object.
        /// </summary>
        private static ThemeSettings Safe(ThemeSettings s) => s ?? ThemeSettings.GetDefault();

        public static Color WindowBack(ThemeSettings s) => Color.FromArgb(Safe(s).WindowBack);
        public static Color ControlBack(ThemeSettings s) => Color.FromArgb(Safe(s).ControlBack);
        public static Color TextPrimary(ThemeSettings s) => Color.FromArgb(Safe(s).TextPrimary);
        public static Color TextNormal(ThemeSettings s) => Color.FromArgb(Safe(s).TextNormal);
        public static Color TextWeak(ThemeSettings s) => Color.FromArgb(Safe(s).TextWeak);
        public static Color BrandPrimary(ThemeSettings s) => Color.FromArgb(Safe(s).BrandPrimary);
        public static Color BrandSecondary(ThemeSettings s) => Color.FromArgb(Safe(s).BrandSecondary);
        public static Color ButtonBack(ThemeSettings s) => Color.FromArgb(Safe(s).ButtonBack);
        public static Color ButtonText(ThemeSettings s) => Color.FromArgb(Safe(s).ButtonText);
        public static Color ButtonHoverBack(ThemeSettings s) => Color.FromArgb(Safe(s).ButtonHoverBack);
        public static Color BorderLine(ThemeSettings s) => Color.FromArgb(Safe(s).BorderLine);
        public static Color RowAlternate(ThemeSettings s) => Color.FromArgb(Safe(s).RowAlternate);
        public static Color SelectedBack(ThemeSettings s) => Color.FromArgb(Safe(s).SelectedBack);
        public static Color SuccessFrom(ThemeSettings s) => Color.FromArgb(Safe(s).SuccessFrom);
        public static Color SuccessTo(ThemeSettings s) => Color.FromArgb(Safe(s).SuccessTo);
        public static Color WarningFrom(ThemeSettings s) => Color.FromArgb(Safe(s).WarningFrom);
        public static Color WarningTo(ThemeSettings s) => Color.FromArgb(Safe(s).WarningTo);
        public static Color ErrorFrom(ThemeSettings s) => Color.FromArgb(Safe(s).ErrorFrom);
        public static Color ErrorTo(ThemeSettings s) => Color.FromArgb(Safe(s).ErrorTo);
        public static Color CardBack(ThemeSettings s) => Color.FromArgb(Safe(s).CardBack);
        public static Color CardBorder(ThemeSettings s) => Color.FromArgb(Safe(s).CardBorder);
        public static Color HeaderFrom(ThemeSettings s) => Color.FromArgb(Safe(s).HeaderFrom);
        public static Color HeaderTo(ThemeSettings s) => Color.FromArgb(Safe(s).HeaderTo);

        /// <summary>
        /// Linear blend per channel, with t clamped at 0 and 1. Channels are truncated, and the
        /// result is always opaque, because the inputs' alpha is dropped. For example, black and
        /// (200,100,50) at t=0.5 give (100,50,25).
        /// </summary>
        public static Color Mix(Color a, Color b, float t)
        {
            if (t <= 0f) return a;
            if (t >= 1f) return b;
            int r = (int)(a.R + (b.R - a.R) * t);
            int g = (int)(a.G + (b.G - a.G) * t);
            int bl = (int)(a.B + (b.B - a.B) * t);
            return Color.FromArgb(r, g, bl);
        }

        /// <summary>
        /// Clamps alpha into 0–255 and keeps the color's RGB. For example, 300 becomes 255 and -5
        /// becomes 0.
        /// </summary>
        public static Color WithAlpha(Color c, int alpha)
        {
            if (alpha < 0) alpha = 0;
            if (alpha > 255) alpha = 255;
            return Color.FromArgb(alpha, c);
        }

        /// <summary>
        /// Odd indexes get RowAlternate and even indexes, including 0, get ControlBack. So row 1 is
        /// striped and rows 0 and 2 are not.
        /// </summary>
        public static Color ItemBack(ThemeSettings s, int index)
        {
            return (index & 1) != 0 ? RowAlternate(s) : ControlBack(s);
        }
    }
}
