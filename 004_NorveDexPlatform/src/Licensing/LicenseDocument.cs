/*
 * Holds a v2 license parsed from JSON, keeping every field as text. From these fields it derives
 * the exact bytes a signature covers, the day range the license is valid for, and the tier's rank
 * and labels. FromJson fills the properties and ToCanonicalBytes joins them for verification.
 * IsDateValid re-reads both date strings through ParseDate on every call, so nothing is cached and
 * edits to the properties take effect at once. The tier helpers are static and all go through
 * LevelRank, so adding a tier there changes both label methods.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using NorveDex.Platform.Contracts;

namespace NorveDex.Platform.Licensing
{
    /// <summary>
    /// v2 许可证文档：{"v":2,"licenseId","pluginId","level","startDate":"yyyy-MM-dd","endDate":"yyyy-MM-dd"|"","sig":"&lt;b64&gt;"}。
    /// 日期保持文本；空 endDate = 永久。验签见 <see cref="LicenseVerifier"/>。
    /// </summary>
    public class LicenseDocument
    {
        /// <summary>
        /// Format version, and the first field of the canonical text: V = 2 makes that text start
        /// with "v2".
        /// </summary>
        public int V { get; set; }
        public string LicenseId { get; set; } = string.Empty;
        public string PluginId { get; set; } = string.Empty;
        public string Level { get; set; } = string.Empty;
        public string StartDate { get; set; } = string.Empty;
        public string EndDate { get; set; } = string.Empty;
        /// <summary>
        /// The signature is parsed but left out of ToCanonicalBytes, because it is computed over
        /// those bytes.
        /// </summary>
        public string Sig { get; set; } = string.Empty;

        /// <summary>解析许可证 JSON；空文本返回 null，非法 JSON 抛 FormatException。</summary>
        public static LicenseDocument FromJson(string json)
        {
            Dictionary<string, object> map = MiniJson.ParseObject(json);
            if (map == null) return null;
            // A string field missing from the JSON becomes an empty string, so an absent endDate
            // reads as a license that never ends.
            return new LicenseDocument
            {
                V = MiniJson.GetInt(map, "v"),
                LicenseId = MiniJson.GetString(map, "licenseId") ?? string.Empty,
                PluginId = MiniJson.GetString(map, "pluginId") ?? string.Empty,
                Level = MiniJson.GetString(map, "level") ?? string.Empty,
                StartDate = MiniJson.GetString(map, "startDate") ?? string.Empty,
                EndDate = MiniJson.GetString(map, "endDate") ?? string.Empty,
                Sig = MiniJson.GetString(map, "sig") ?? string.Empty
            };
        }

        /// <summary>
        /// 签名原文（与插件授权的 canonical 同式）：UTF-8 of
        /// "v" + V + "\n" + licenseId + "\n" + pluginId + "\n" + level + "\n" + startDate + "\n" + endDate。
        /// </summary>
        public byte[] ToCanonicalBytes()
        {
            // Field order and the \n separators define the signed bytes. With an empty EndDate the
            // text ends in a bare \n. Reordering, trimming or reformatting any field changes the
            // bytes, so existing signatures no longer cover them.
            string canonical = "v" + V + "\n" + LicenseId + "\n" + PluginId + "\n" + Level + "\n" + StartDate + "\n" + EndDate;
            return Encoding.UTF8.GetBytes(canonical);
        }

        /// <summary>未设置返回 null；无法解析的日期也返回 null。</summary>
        public DateTime? GetStartDate() => ParseDate(StartDate);

        public DateTime? GetEndDate() => ParseDate(EndDate);

        /// <summary>date 落在 [StartDate, EndDate] 内（按日，含两端）；空 StartDate 不设下限，空 EndDate 永久。写了却无法解析的日期一律无效。</summary>
        public bool IsDateValid(DateTime date)
        {
            // Only the calendar day is compared, so any time of day on the end day still counts as
            // valid.
            DateTime day = date.Date;
            DateTime? start = GetStartDate();
            DateTime? end = GetEndDate();
            // A start date that is present but unparseable makes ParseDate return null. This check
            // then rejects the license instead of treating it as having no lower bound.
            if (!string.IsNullOrEmpty(StartDate) && (start == null || day < start.Value)) return false;
            if (!string.IsNullOrEmpty(EndDate) && (end == null || day > end.Value)) return false;
            return true;
        }

        /// <summary>档位高低：trial = 0（免费试用）&lt; standard &lt; premium &lt; lifetime；未知档位 -1。</summary>
        public static int LevelRank(string level)
        {
            // Trimming and lowercasing make " Premium " rank 2. Null or unrecognised text gives
            // -1, which sorts below trial.
            switch ((level ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "trial": return 0;
                case "standard": return 1;
                case "premium": return 2;
                case "lifetime": return 3;
                default: return -1;
            }
        }

        /// <summary>档位显示名（徽标）。</summary>
        public static string LevelName(string level)
        {
            switch (LevelRank(level))
            {
                case 0: return "试用版";
                case 1: return "标准版";
                case 2: return "高级版";
                case 3: return "永久版";
                // An unrecognised tier shows its raw level text, and an empty one shows a dash.
                default: return string.IsNullOrEmpty(level) ? "—" : level;
            }
        }

        /// <summary>档位期限说明（授权期限行的前缀）。</summary>
        public static string LevelDurationText(string level)
        {
            switch (LevelRank(level))
            {
                case 0: return "试用授权";
                // Standard and premium share the subscription prefix; only the rank from LevelRank
                // decides, not the raw text.
                case 1:
                case 2: return "订阅授权";
                case 3: return "永久授权";
                default: return "授权";
            }
        }

        private static DateTime? ParseDate(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            DateTime d;
            // The exact yyyy-MM-dd form is tried first, and anything else falls back to the
            // invariant-culture general parser. The time part is dropped in both cases.
            if (DateTime.TryParseExact(text.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
                || DateTime.TryParse(text.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                return d.Date;
            return null;
        }
    }
}
