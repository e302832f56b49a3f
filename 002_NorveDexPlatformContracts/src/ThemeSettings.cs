/*
 * Describes a color theme as packed ARGB ints plus a font size level, with factory methods for a
 * standard preset and seven named presets. CreatePreset maps a normalized name to one of the
 * private builders. Each builder sets the base colors first and then derives button, card and
 * header colors from them. ToJson writes every field under camelCase keys for MiniJson, and
 * FromJson reads the same keys back, returning null on unparsable text. IsDefault and GetFontScale
 * let callers test for the standard preset and turn the font level into a scale factor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace NorveDex.Platform.Contracts
{
    /// <summary>
    /// 主题配色方案（平台层纯数据，零外部依赖）。
    /// 约定：
    /// - 所有颜色字段用 ARGB int 存储（与宿主 Color.ToArgb() 对齐）
    /// - 字体层级支持 standard/large/xlarge 三档，宿主基于基准 9pt 做等比缩放
    /// - 四色槽（品牌主色 + 品牌辅色 等）+ 状态槽（Success/Warning/Error）+ 基础槽（窗口/控件/文本/按钮/边框/行色/选中色）
    /// </summary>
    [Serializable]
    public sealed class ThemeSettings
    {
        /// <summary>
        /// Preset key such as "default" or "dark"; IsDefault ignores it, so a renamed theme with
        /// standard colors still counts as default.
        /// </summary>
        public string Name { get; set; }

        /// <summary>窗口背景色（ARGB）</summary>
        public int WindowBack { get; set; }

        /// <summary>控件背景色（ARGB）</summary>
        public int ControlBack { get; set; }

        /// <summary>主文本色（ARGB）</summary>
        public int TextPrimary { get; set; }

        /// <summary>次文本色（ARGB）</summary>
        public int TextNormal { get; set; }

        /// <summary>弱文本色（ARGB）</summary>
        public int TextWeak { get; set; }

        /// <summary>品牌主色（Header Deep / Accent Primary，ARGB）</summary>
        public int BrandPrimary { get; set; }

        /// <summary>品牌辅色（Header Soft / Accent Soft，ARGB）</summary>
        public int BrandSecondary { get; set; }

        /// <summary>按钮背景（ARGB）</summary>
        public int ButtonBack { get; set; }

        /// <summary>按钮文字（ARGB）</summary>
        public int ButtonText { get; set; }

        /// <summary>按钮悬浮背景（ARGB）</summary>
        public int ButtonHoverBack { get; set; }

        /// <summary>边框线色（ARGB）</summary>
        public int BorderLine { get; set; }

        /// <summary>列表交替行色（ARGB）</summary>
        public int RowAlternate { get; set; }

        /// <summary>选中色（ARGB，open-plugin-blue）</summary>
        public int SelectedBack { get; set; }

        /// <summary>
        /// Start and end colors of the success, warning and error status gradients, packed as ARGB
        /// like the other colors and included in ToJson, FromJson and IsDefault.
        /// </summary>
        public int SuccessFrom { get; set; }
        public int SuccessTo { get; set; }
        public int WarningFrom { get; set; }
        public int WarningTo { get; set; }
        public int ErrorFrom { get; set; }
        public int ErrorTo { get; set; }

        /// <summary>卡片背景色（ARGB）。</summary>
        public int CardBack { get; set; }

        /// <summary>卡片边框色（ARGB）。</summary>
        public int CardBorder { get; set; }

        /// <summary>页头渐变起始色（ARGB）。</summary>
        public int HeaderFrom { get; set; }

        /// <summary>页头渐变终止色（ARGB）。</summary>
        public int HeaderTo { get; set; }

        /// <summary>字体层级：standard / large / xlarge</summary>
        public string FontSizeLevel { get; set; }

        /// <summary>是否自定义覆盖（预设可共用结构但颜色不同）</summary>
        public bool IsCustomized { get; set; }

        /// <summary>标准（浅色）预设默认值</summary>
        public static ThemeSettings GetDefault()
        {
            // Color.FromArgb with three components sets alpha to 255, so ToArgb yields a negative
            // int; for example (255, 255, 255) packs to 0xFFFFFFFF, which is -1.
            var d = new ThemeSettings
            {
                Name = "default",
                WindowBack   = Color.FromArgb(249, 250, 251).ToArgb(),
                ControlBack  = Color.FromArgb(255, 255, 255).ToArgb(),
                TextPrimary  = Color.FromArgb(17, 24, 39).ToArgb(),
                TextNormal   = Color.FromArgb(55, 65, 81).ToArgb(),
                TextWeak     = Color.FromArgb(156, 163, 175).ToArgb(),
                BrandPrimary = Color.FromArgb(45, 106, 250).ToArgb(),
                BrandSecondary = Color.FromArgb(96, 150, 255).ToArgb(),
            };
            // Assigned after the initializer because the button colors copy brand values already
            // set on d; the named light presets repeat this pattern.
            d.ButtonBack      = d.BrandPrimary;
            d.ButtonText      = Color.FromArgb(255, 255, 255).ToArgb();
            d.ButtonHoverBack = d.BrandSecondary;
            d.BorderLine      = Color.FromArgb(229, 231, 235).ToArgb();
            d.RowAlternate    = Color.FromArgb(243, 244, 246).ToArgb();
            d.SelectedBack    = Color.FromArgb(219, 234, 254).ToArgb();   // 蓝 100
            d.SuccessFrom = Color.FromArgb(21, 128, 61).ToArgb();
            d.SuccessTo   = Color.FromArgb(45, 190, 105).ToArgb();
            d.WarningFrom = Color.FromArgb(180, 83, 9).ToArgb();
            d.WarningTo   = Color.FromArgb(240, 160, 30).ToArgb();
            d.ErrorFrom   = Color.FromArgb(153, 27, 27).ToArgb();
            d.ErrorTo     = Color.FromArgb(230, 70, 70).ToArgb();
            d.CardBack   = Color.FromArgb(255, 255, 255).ToArgb();
            // Written as literals equal to BorderLine and to the brand pair, whereas the named
            // presets copy those fields directly.
            d.CardBorder = Color.FromArgb(229, 231, 235).ToArgb();
            d.HeaderFrom = Color.FromArgb(45, 106, 250).ToArgb();
            d.HeaderTo   = Color.FromArgb(96, 150, 255).ToArgb();
            d.FontSizeLevel = "standard";
            // The standard preset is the only one with IsCustomized false; every named builder
            // sets it true.
            d.IsCustomized = false;
            return d;
        }

        /// <summary>是否与标准预设完全一致（用于"恢复默认"语义）。</summary>
        public bool IsDefault()
        {
            // Builds a fresh standard preset and compares every color field plus FontSizeLevel;
            // Name and IsCustomized are not compared. FontSizeLevel uses ordinal equality, so
            // "Standard" or null fails here even though GetFontScale treats both as 1.0.
            var d = GetDefault();
            return WindowBack == d.WindowBack && ControlBack == d.ControlBack
                && TextPrimary == d.TextPrimary && TextNormal == d.TextNormal && TextWeak == d.TextWeak
                && BrandPrimary == d.BrandPrimary && BrandSecondary == d.BrandSecondary
                && ButtonBack == d.ButtonBack && ButtonText == d.ButtonText && ButtonHoverBack == d.ButtonHoverBack
                && BorderLine == d.BorderLine && RowAlternate == d.RowAlternate && SelectedBack == d.SelectedBack
                && SuccessFrom == d.SuccessFrom && SuccessTo == d.SuccessTo
                && WarningFrom == d.WarningFrom && WarningTo == d.WarningTo
                && ErrorFrom == d.ErrorFrom && ErrorTo == d.ErrorTo
                && CardBack == d.CardBack && CardBorder == d.CardBorder
                && HeaderFrom == d.HeaderFrom && HeaderTo == d.HeaderTo
                && FontSizeLevel == d.FontSizeLevel;
        }

        /// <summary>返回字体层级 (standard=1.0, large=1.1667, xlarge=1.3333)。基准 9pt。</summary>
        public float GetFontScale()
        {
            // Null becomes empty, then trimming and lowercasing normalize the level: " LARGE "
            // matches large and gives 1.1666666, while null, "standard" or an unknown value such
            // as "medium" falls through to 1.0.
            switch ((FontSizeLevel ?? "").Trim().ToLowerInvariant())
            {
                case "large":  return 1.1666666f; // 10.5/9
                case "xlarge": return 1.3333334f; // 12/9
                default:       return 1.0f;
            }
        }

        /// <summary>按预设名生成 ThemeSettings（未知名称回退为标准预设）。</summary>
        public static ThemeSettings CreatePreset(string name)
        {
            // Normalized the same way as the font level, so " Dark " selects the dark preset; null
            // becomes an empty name.
            string n = (name ?? "").Trim().ToLowerInvariant();
            // Both names return the standard preset, whose Name is "default", so a "light" request
            // comes back named "default".
            if (n == "light" || n == "default") return GetDefault();
            if (n == "dark") return BuildDark();
            if (n == "colorful") return BuildColorful();
            if (n == "blue-tech") return BuildBlueTech();
            if (n == "green-eye") return BuildGreenEye();
            if (n == "pink-soft") return BuildPinkSoft();
            if (n == "brown-steady") return BuildBrownSteady();
            if (n == "high-contrast") return BuildHighContrast();
            // Any other name, including empty, yields the standard preset rather than null or an
            // exception.
            return GetDefault();
        }

        /// <summary>序列化到 JSON（供宿主、SettingService 使用）。</summary>
        public string ToJson()
        {
            // Keys match the ones FromJson reads, so a ToJson result parses back with every field
            // present, including the card and header colors. A null Name or FontSizeLevel is
            // written as "default" or "standard".
            var d = new Dictionary<string, object>
            {
                ["name"] = Name ?? "default",
                ["windowBack"] = WindowBack,
                ["controlBack"] = ControlBack,
                ["textPrimary"] = TextPrimary,
                ["textNormal"] = TextNormal,
                ["textWeak"] = TextWeak,
                ["brandPrimary"] = BrandPrimary,
                ["brandSecondary"] = BrandSecondary,
                ["buttonBack"] = ButtonBack,
                ["buttonText"] = ButtonText,
                ["buttonHoverBack"] = ButtonHoverBack,
                ["borderLine"] = BorderLine,
                ["rowAlternate"] = RowAlternate,
                ["selectedBack"] = SelectedBack,
                ["successFrom"] = SuccessFrom,
                ["successTo"] = SuccessTo,
                ["warningFrom"] = WarningFrom,
                ["warningTo"] = WarningTo,
                ["errorFrom"] = ErrorFrom,
                ["errorTo"] = ErrorTo,
                ["cardBack"] = CardBack,
                ["cardBorder"] = CardBorder,
                ["headerFrom"] = HeaderFrom,
                ["headerTo"] = HeaderTo,
                ["fontSizeLevel"] = FontSizeLevel ?? "standard",
                ["isCustomized"] = IsCustomized
            };
            // MiniJson.Write turns the dictionary into JSON text, with colors as the packed ints,
            // for example -1 for (255, 255, 255).
            return MiniJson.Write(d);
        }

        /// <summary>自 JSON 反序列化；解析失败返回 null，缺失的卡片/页头色回退为标准预设。</summary>
        public static ThemeSettings FromJson(string json)
        {
            // Null or empty text returns null before any parsing.
            if (string.IsNullOrEmpty(json)) return null;
            Dictionary<string, object> d;
            // Only FormatException is turned into null; any other exception from parsing reaches
            // the caller.
            try { d = MiniJson.ParseObject(json); }
            catch (FormatException) { return null; }
            // Name and FontSizeLevel fall back to "default" and "standard" when MiniJson.GetString
            // returns null. Only the four card and header colors check ContainsKey and take the
            // standard preset's value when the key is absent, so JSON lacking them still gets card
            // and header colors. The other colors are read with MiniJson.GetInt without a presence
            // check.
            return new ThemeSettings
            {
                Name = MiniJson.GetString(d, "name") ?? GetDefault().Name,
                WindowBack = MiniJson.GetInt(d, "windowBack"),
                ControlBack = MiniJson.GetInt(d, "controlBack"),
                TextPrimary = MiniJson.GetInt(d, "textPrimary"),
                TextNormal = MiniJson.GetInt(d, "textNormal"),
                TextWeak = MiniJson.GetInt(d, "textWeak"),
                BrandPrimary = MiniJson.GetInt(d, "brandPrimary"),
                BrandSecondary = MiniJson.GetInt(d, "brandSecondary"),
                ButtonBack = MiniJson.GetInt(d, "buttonBack"),
                ButtonText = MiniJson.GetInt(d, "buttonText"),
                ButtonHoverBack = MiniJson.GetInt(d, "buttonHoverBack"),
                BorderLine = MiniJson.GetInt(d, "borderLine"),
                RowAlternate = MiniJson.GetInt(d, "rowAlternate"),
                SelectedBack = MiniJson.GetInt(d, "selectedBack"),
                SuccessFrom = MiniJson.GetInt(d, "successFrom"),
                SuccessTo = MiniJson.GetInt(d, "successTo"),
                WarningFrom = MiniJson.GetInt(d, "warningFrom"),
                WarningTo = MiniJson.GetInt(d, "warningTo"),
                ErrorFrom = MiniJson.GetInt(d, "errorFrom"),
                ErrorTo = MiniJson.GetInt(d, "errorTo"),
                CardBack = d.ContainsKey("cardBack") ? MiniJson.GetInt(d, "cardBack") : GetDefault().CardBack,
                CardBorder = d.ContainsKey("cardBorder") ? MiniJson.GetInt(d, "cardBorder") : GetDefault().CardBorder,
                HeaderFrom = d.ContainsKey("headerFrom") ? MiniJson.GetInt(d, "headerFrom") : GetDefault().HeaderFrom,
                HeaderTo = d.ContainsKey("headerTo") ? MiniJson.GetInt(d, "headerTo") : GetDefault().HeaderTo,
                FontSizeLevel = MiniJson.GetString(d, "fontSizeLevel") ?? "standard",
                IsCustomized = MiniJson.GetBool(d, "isCustomized"),
            };
        }

        /// <summary>
        /// Light-style preset; like the blue, green, pink and brown builders, it sets seven base
        /// colors in the initializer and derives the rest below.
        /// </summary>
        private static ThemeSettings BuildColorful()
        {
            var d = new ThemeSettings
            {
                Name = "colorful",
                WindowBack = Color.FromArgb(249, 248, 252).ToArgb(),
                ControlBack = Color.FromArgb(255, 255, 255).ToArgb(),
                TextPrimary = Color.FromArgb(38, 30, 52).ToArgb(),
                TextNormal = Color.FromArgb(82, 72, 102).ToArgb(),
                TextWeak = Color.FromArgb(160, 150, 180).ToArgb(),
                BrandPrimary = Color.FromArgb(124, 58, 237).ToArgb(),
                BrandSecondary = Color.FromArgb(177, 112, 246).ToArgb(),
            };
            // Button colors follow this preset's own brand pair, so the button and hover colors
            // change with BrandPrimary and BrandSecondary.
            d.ButtonBack = d.BrandPrimary;
            d.ButtonText = Color.FromArgb(255, 255, 255).ToArgb();
            d.ButtonHoverBack = d.BrandSecondary;
            d.BorderLine = Color.FromArgb(226, 220, 236).ToArgb();
            d.RowAlternate = Color.FromArgb(244, 241, 252).ToArgb();
            d.SelectedBack = Color.FromArgb(237, 229, 254).ToArgb();
            // Status gradients here match the standard preset exactly; only the dark and
            // high-contrast presets use different ones.
            d.SuccessFrom = Color.FromArgb(21, 128, 61).ToArgb();
            d.SuccessTo = Color.FromArgb(45, 190, 105).ToArgb();
            d.WarningFrom = Color.FromArgb(180, 83, 9).ToArgb();
            d.WarningTo = Color.FromArgb(240, 160, 30).ToArgb();
            d.ErrorFrom = Color.FromArgb(153, 27, 27).ToArgb();
            d.ErrorTo = Color.FromArgb(230, 70, 70).ToArgb();
            d.CardBack = Color.FromArgb(255, 255, 255).ToArgb();
            // Card border and header gradient reuse BorderLine and the brand pair, so changing
            // those base colors above also moves these.
            d.CardBorder = d.BorderLine;
            d.HeaderFrom = d.BrandPrimary;
            d.HeaderTo = d.BrandSecondary;
            d.FontSizeLevel = "standard";
            // Marked customized so it serializes as true; IsDefault does not look at this flag.
            d.IsCustomized = true;
            return d;
        }

        /// <summary>
        /// Same structure as BuildColorful, with its own base, border, alternate-row and selected
        /// colors; button, card border and header colors again follow the brand and border values.
        /// </summary>
        private static ThemeSettings BuildBlueTech()
        {
            var d = new ThemeSettings
            {
                Name = "blue-tech",
                WindowBack = Color.FromArgb(244, 247, 252).ToArgb(),
                ControlBack = Color.FromArgb(255, 255, 255).ToArgb(),
                TextPrimary = Color.FromArgb(9, 24, 48).ToArgb(),
                TextNormal = Color.FromArgb(44, 64, 98).ToArgb(),
                TextWeak = Color.FromArgb(140, 155, 180).ToArgb(),
                BrandPrimary = Color.FromArgb(15, 76, 180).ToArgb(),
                BrandSecondary = Color.FromArgb(52, 120, 246).ToArgb(),
            };
            d.ButtonBack = d.BrandPrimary;
            d.ButtonText = Color.FromArgb(255, 255, 255).ToArgb();
            d.ButtonHoverBack = d.BrandSecondary;
            d.BorderLine = Color.FromArgb(214, 224, 240).ToArgb();
            d.RowAlternate = Color.FromArgb(238, 243, 252).ToArgb();
            d.SelectedBack = Color.FromArgb(214, 230, 255).ToArgb();
            d.SuccessFrom = Color.FromArgb(21, 128, 61).ToArgb();
            d.SuccessTo = Color.FromArgb(45, 190, 105).ToArgb();
            d.WarningFrom = Color.FromArgb(180, 83, 9).ToArgb();
            d.WarningTo = Color.FromArgb(240, 160, 30).ToArgb();
            d.ErrorFrom = Color.FromArgb(153, 27, 27).ToArgb();
            d.ErrorTo = Color.FromArgb(230, 70, 70).ToArgb();
            d.CardBack = Color.FromArgb(255, 255, 255).ToArgb();
            d.CardBorder = d.BorderLine;
            d.HeaderFrom = d.BrandPrimary;
            d.HeaderTo = d.BrandSecondary;
            d.FontSizeLevel = "standard";
            d.IsCustomized = true;
            return d;
        }

        /// <summary>
        /// Follows the BuildColorful pattern: only the seven base colors plus BorderLine,
        /// RowAlternate and SelectedBack differ, while status, card background and font level are
        /// the shared light-preset values.
        /// </summary>
        private static ThemeSettings BuildGreenEye()
        {
            var d = new ThemeSettings
            {
                Name = "green-eye",
                WindowBack = Color.FromArgb(247, 250, 245).ToArgb(),
                ControlBack = Color.FromArgb(255, 255, 255).ToArgb(),
                TextPrimary = Color.FromArgb(30, 45, 35).ToArgb(),
                TextNormal = Color.FromArgb(70, 90, 78).ToArgb(),
                TextWeak = Color.FromArgb(150, 168, 156).ToArgb(),
                BrandPrimary = Color.FromArgb(46, 125, 87).ToArgb(),
                BrandSecondary = Color.FromArgb(82, 164, 116).ToArgb(),
            };
            d.ButtonBack = d.BrandPrimary;
            d.ButtonText = Color.FromArgb(255, 255, 255).ToArgb();
            d.ButtonHoverBack = d.BrandSecondary;
            d.BorderLine = Color.FromArgb(224, 233, 224).ToArgb();
            d.RowAlternate = Color.FromArgb(240, 246, 240).ToArgb();
            d.SelectedBack = Color.FromArgb(220, 240, 224).ToArgb();
            d.SuccessFrom = Color.FromArgb(21, 128, 61).ToArgb();
            d.SuccessTo = Color.FromArgb(45, 190, 105).ToArgb();
            d.WarningFrom = Color.FromArgb(180, 83, 9).ToArgb();
            d.WarningTo = Color.FromArgb(240, 160, 30).ToArgb();
            d.ErrorFrom = Color.FromArgb(153, 27, 27).ToArgb();
            d.ErrorTo = Color.FromArgb(230, 70, 70).ToArgb();
            d.CardBack = Color.FromArgb(255, 255, 255).ToArgb();
            d.CardBorder = d.BorderLine;
            d.HeaderFrom = d.BrandPrimary;
            d.HeaderTo = d.BrandSecondary;
            d.FontSizeLevel = "standard";
            d.IsCustomized = true;
            return d;
        }

        /// <summary>
        /// Another light preset built like BuildColorful; its brand pair drives the buttons, hover
        /// color and header gradient.
        /// </summary>
        private static ThemeSettings BuildPinkSoft()
        {
            var d = new ThemeSettings
            {
                Name = "pink-soft",
                WindowBack = Color.FromArgb(253, 248, 250).ToArgb(),
                ControlBack = Color.FromArgb(255, 255, 255).ToArgb(),
                TextPrimary = Color.FromArgb(60, 32, 46).ToArgb(),
                TextNormal = Color.FromArgb(110, 70, 90).ToArgb(),
                TextWeak = Color.FromArgb(175, 140, 158).ToArgb(),
                BrandPrimary = Color.FromArgb(218, 82, 140).ToArgb(),
                BrandSecondary = Color.FromArgb(240, 130, 180).ToArgb(),
            };
            d.ButtonBack = d.BrandPrimary;
            d.ButtonText = Color.FromArgb(255, 255, 255).ToArgb();
            d.ButtonHoverBack = d.BrandSecondary;
            d.BorderLine = Color.FromArgb(240, 224, 232).ToArgb();
            d.RowAlternate = Color.FromArgb(250, 240, 246).ToArgb();
            d.SelectedBack = Color.FromArgb(252, 226, 238).ToArgb();
            d.SuccessFrom = Color.FromArgb(21, 128, 61).ToArgb();
            d.SuccessTo = Color.FromArgb(45, 190, 105).ToArgb();
            d.WarningFrom = Color.FromArgb(180, 83, 9).ToArgb();
            d.WarningTo = Color.FromArgb(240, 160, 30).ToArgb();
            d.ErrorFrom = Color.FromArgb(153, 27, 27).ToArgb();
            d.ErrorTo = Color.FromArgb(230, 70, 70).ToArgb();
            d.CardBack = Color.FromArgb(255, 255, 255).ToArgb();
            d.CardBorder = d.BorderLine;
            d.HeaderFrom = d.BrandPrimary;
            d.HeaderTo = d.BrandSecondary;
            d.FontSizeLevel = "standard";
            d.IsCustomized = true;
            return d;
        }

        /// <summary>
        /// Another light preset built like BuildColorful; CardBorder again equals its BorderLine,
        /// (232, 224, 210).
        /// </summary>
        private static ThemeSettings BuildBrownSteady()
        {
            var d = new ThemeSettings
            {
                Name = "brown-steady",
                WindowBack = Color.FromArgb(250, 247, 242).ToArgb(),
                ControlBack = Color.FromArgb(255, 255, 255).ToArgb(),
                TextPrimary = Color.FromArgb(48, 36, 24).ToArgb(),
                TextNormal = Color.FromArgb(96, 78, 58).ToArgb(),
                TextWeak = Color.FromArgb(168, 150, 128).ToArgb(),
                BrandPrimary = Color.FromArgb(134, 94, 60).ToArgb(),
                BrandSecondary = Color.FromArgb(178, 134, 94).ToArgb(),
            };
            d.ButtonBack = d.BrandPrimary;
            d.ButtonText = Color.FromArgb(255, 255, 255).ToArgb();
            d.ButtonHoverBack = d.BrandSecondary;
            d.BorderLine = Color.FromArgb(232, 224, 210).ToArgb();
            d.RowAlternate = Color.FromArgb(246, 242, 234).ToArgb();
            d.SelectedBack = Color.FromArgb(238, 228, 214).ToArgb();
            d.SuccessFrom = Color.FromArgb(21, 128, 61).ToArgb();
            d.SuccessTo = Color.FromArgb(45, 190, 105).ToArgb();
            d.WarningFrom = Color.FromArgb(180, 83, 9).ToArgb();
            d.WarningTo = Color.FromArgb(240, 160, 30).ToArgb();
            d.ErrorFrom = Color.FromArgb(153, 27, 27).ToArgb();
            d.ErrorTo = Color.FromArgb(230, 70, 70).ToArgb();
            d.CardBack = Color.FromArgb(255, 255, 255).ToArgb();
            d.CardBorder = d.BorderLine;
            d.HeaderFrom = d.BrandPrimary;
            d.HeaderTo = d.BrandSecondary;
            d.FontSizeLevel = "standard";
            d.IsCustomized = true;
            return d;
        }

        /// <summary>
        /// Reuses the standard brand pair, so buttons and header match the standard preset, while
        /// backgrounds, text and status colors differ.
        /// </summary>
        private static ThemeSettings BuildDark()
        {
            var d = new ThemeSettings
            {
                Name = "dark",
                WindowBack = Color.FromArgb(24, 26, 32).ToArgb(),
                ControlBack = Color.FromArgb(31, 34, 42).ToArgb(),
                TextPrimary = Color.FromArgb(236, 238, 242).ToArgb(),
                TextNormal = Color.FromArgb(200, 203, 211).ToArgb(),
                TextWeak = Color.FromArgb(130, 135, 146).ToArgb(),
                BrandPrimary = Color.FromArgb(45, 106, 250).ToArgb(),
                BrandSecondary = Color.FromArgb(96, 150, 255).ToArgb(),
            };
            d.ButtonBack = d.BrandPrimary;
            d.ButtonText = Color.FromArgb(255, 255, 255).ToArgb();
            d.ButtonHoverBack = d.BrandSecondary;
            d.BorderLine = Color.FromArgb(52, 56, 66).ToArgb();
            d.RowAlternate = Color.FromArgb(38, 41, 50).ToArgb();
            // Same value as BrandPrimary, (45, 106, 250), but set as a literal rather than a copy,
            // so changing BrandPrimary alone leaves it unchanged.
            d.SelectedBack = Color.FromArgb(45, 106, 250).ToArgb();
            // Status gradients are set separately here instead of using the values shared by the
            // light presets.
            d.SuccessFrom = Color.FromArgb(34, 197, 94).ToArgb();
            d.SuccessTo   = Color.FromArgb(74, 222, 128).ToArgb();
            d.WarningFrom = Color.FromArgb(234, 137, 18).ToArgb();
            d.WarningTo   = Color.FromArgb(251, 186, 62).ToArgb();
            d.ErrorFrom   = Color.FromArgb(239, 68, 68).ToArgb();
            d.ErrorTo     = Color.FromArgb(248, 113, 113).ToArgb();
            // CardBack equals ControlBack, (31, 34, 42), unlike the light presets, where cards use
            // (255, 255, 255).
            d.CardBack   = Color.FromArgb(31, 34, 42).ToArgb();
            d.CardBorder = d.BorderLine;
            d.HeaderFrom = d.BrandPrimary;
            d.HeaderTo   = d.BrandSecondary;
            d.FontSizeLevel = "standard";
            d.IsCustomized = true;
            return d;
        }

        /// <summary>
        /// The only builder that sets button, row, selection, status and card colors in the
        /// initializer as literals instead of copying brand fields.
        /// </summary>
        private static ThemeSettings BuildHighContrast()
        {
            // ButtonBack and SelectedBack equal BrandPrimary, and ButtonHoverBack equals
            // BrandSecondary, by value only, so editing the brand lines does not carry over to
            // them.
            var d = new ThemeSettings
            {
                Name = "high-contrast",
                WindowBack = Color.FromArgb(0, 0, 0).ToArgb(),
                ControlBack = Color.FromArgb(0, 0, 0).ToArgb(),
                TextPrimary = Color.FromArgb(255, 255, 255).ToArgb(),
                TextNormal = Color.FromArgb(255, 255, 255).ToArgb(),
                TextWeak = Color.FromArgb(230, 230, 230).ToArgb(),
                BrandPrimary = Color.FromArgb(0, 102, 204).ToArgb(),
                BrandSecondary = Color.FromArgb(0, 140, 255).ToArgb(),
                ButtonBack = Color.FromArgb(0, 102, 204).ToArgb(),
                ButtonText = Color.FromArgb(255, 255, 255).ToArgb(),
                ButtonHoverBack = Color.FromArgb(0, 140, 255).ToArgb(),
                BorderLine = Color.FromArgb(255, 255, 255).ToArgb(),
                RowAlternate = Color.FromArgb(20, 20, 20).ToArgb(),
                SelectedBack = Color.FromArgb(0, 102, 204).ToArgb(),
                SuccessFrom = Color.FromArgb(0, 200, 0).ToArgb(),
                SuccessTo   = Color.FromArgb(0, 255, 0).ToArgb(),
                WarningFrom = Color.FromArgb(230, 150, 0).ToArgb(),
                WarningTo   = Color.FromArgb(255, 200, 0).ToArgb(),
                ErrorFrom   = Color.FromArgb(220, 0, 0).ToArgb(),
                ErrorTo     = Color.FromArgb(255, 60, 60).ToArgb(),
                CardBack = Color.FromArgb(0, 0, 0).ToArgb(),
            };
            // Only the card border and header gradient are still derived after the initializer,
            // from BorderLine and the brand pair.
            d.CardBorder = d.BorderLine;
            d.HeaderFrom = d.BrandPrimary;
            d.HeaderTo   = d.BrandSecondary;
            d.FontSizeLevel = "standard";
            d.IsCustomized = true;
            return d;
        }
    }
}
