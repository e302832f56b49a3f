/*
 * Reads a data pack's manifest.json into a ParsedManifest holding the manifest object, per-file
 * hashes and an overall hash, and builds the draft bytes used when hashing the pack as a whole.
 * Parse splits the top-level object with DataPackJson and hands each raw member text to a small
 * helper that checks its shape. Any structural or value error surfaces as SecurityException.
 * ToOverallDraft works on the raw text instead, swapping the overall hash value for a fixed
 * placeholder of the same length.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security;
using System.Text;

namespace NorveDex.Platform.State
{
    internal sealed class ParsedManifest
    {
        internal NorveDex.Platform.Contracts.Data.DataPackManifest Manifest;
        /// <summary>
        /// Keys are compared ordinally, so file names that differ only in case are separate
        /// entries.
        /// </summary>
        internal Dictionary<string, string> FileHashes;
        internal string OverallSha256;
    }

    /// <summary>
    /// 数据包 manifest.json 的解析（职责：仅解析结构，不做 zip/磁盘 IO）。
    /// </summary>
    internal static class DataPackManifestParse
    {
        /// <summary>
        /// It has the same length as a SHA-256 hex value, so substituting it leaves every other
        /// character of the manifest at its original offset.
        /// </summary>
        private const string OverallPlaceholder = "0000000000000000000000000000000000000000000000000000000000000000";

        internal static ParsedManifest Parse(byte[] manifestBytes)
        {
            var json = Encoding.UTF8.GetString(manifestBytes);

            string manifestRaw = null, fileHashesRaw = null, overallRaw = null;
            // Other top-level keys are ignored. If a key appears more than once, its last
            // occurrence wins.
            DataPackJson.ForEachTopLevelPair(json, (key, raw) =>
            {
                if (key == "manifest") manifestRaw = raw;
                else if (key == "fileHashes") fileHashesRaw = raw;
                else if (key == "overallSha256") overallRaw = raw;
            });

            // Only the length is checked here; ForEachTopLevelPair inside ParseManifestObject
            // enforces that the value is really an object.
            if (manifestRaw == null || manifestRaw.Length < 2)
                throw new System.Security.SecurityException("数据包 manifest.json 缺少 manifest 对象。");

            // overallSha256 is required, because a missing member reads as null and fails IsHex64.
            // fileHashes is optional and leaves the dictionary empty.
            var overall = ReadStringContent(overallRaw);
            if (!DataPackJson.IsHex64(overall))
                throw new System.Security.SecurityException("数据包 manifest.json overallSha256 非法（须 64 位 hex）。");

            var parsed = new ParsedManifest
            {
                Manifest = new NorveDex.Platform.Contracts.Data.DataPackManifest(),
                FileHashes = new Dictionary<string, string>(StringComparer.Ordinal),
                OverallSha256 = overall
            };

            ParseManifestObject(manifestRaw, parsed.Manifest);
            if (fileHashesRaw != null)
                ParseFileHashes(fileHashesRaw, parsed.FileHashes);

            return parsed;
        }

        /// <summary>
        /// 把数据包 manifest.json 的 overallSha256 字段替换为占位符（算整体哈希时 manifest 必须以占位计算）。
        /// 按字符串定位替换该字段值。
        /// </summary>
        internal static byte[] ToOverallDraft(byte[] manifestBytes)
        {
            var json = Encoding.UTF8.GetString(manifestBytes);
            const string key = "\"overallSha256\":\"";
            var keyIndex = json.IndexOf(key, StringComparison.Ordinal);
            // The key must appear exactly as quote, name, quote, colon, quote with no whitespace,
            // and only its first occurrence is used. A manifest with a space after the colon is
            // refused here even though Parse accepts it.
            if (keyIndex < 0 || keyIndex + key.Length + 64 > json.Length)
                throw new System.Security.SecurityException("数据包 manifest.json overallSha256 结构非法。");
            if (!DataPackJson.IsHex64(json.Substring(keyIndex + key.Length, 64)))
                throw new System.Security.SecurityException("数据包 manifest.json overallSha256 非法（须 64 位 hex）。");
            // Example: with the key at index 10, the 17-character key ends at 27, characters 27
            // through 90 are replaced, and everything from 91 on is kept. The draft therefore has
            // the same length as the input.
            var drafted = json.Substring(0, keyIndex + key.Length) + OverallPlaceholder + json.Substring(keyIndex + key.Length + 64);
            return new UTF8Encoding(false).GetBytes(drafted);
        }

        private static void ParseManifestObject(string raw, NorveDex.Platform.Contracts.Data.DataPackManifest manifest)
        {
            DataPackJson.ForEachTopLevelPair(raw, (key, value) =>
            {
                switch (key)
                {
                    case "formatVersion":
                        {
                            var formatVersion = ParseInt(value);
                            // Zero or negative values are refused. When the key is absent
                            // entirely, the check after the loop applies.
                            if (formatVersion < 1)
                                throw new System.Security.SecurityException("数据包 manifest.formatVersion 非法。");
                            manifest.FormatVersion = formatVersion;
                            break;
                        }
                    case "exportedAtUtc":
                        {
                            var s = ReadStringContent(value);
                            // An unparsable date is ignored rather than refused, and RoundtripKind
                            // keeps a trailing Z as DateTimeKind.Utc.
                            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t))
                                manifest.ExportedAtUtc = t;
                            break;
                        }
                    case "addinVersion":
                        // A non-string value such as a number yields null instead of an error.
                        manifest.AddinVersion = ReadStringContent(value);
                        break;
                    case "plugins":
                        // Elements are appended to the manifest's list, so a repeated plugins key
                        // adds to it rather than replacing it.
                        DataPackJson.ParseStringArrayRaw(value, manifest.Plugins);
                        break;
                    case "schemaVersions":
                        ParseSchemaVersions(value, manifest.SchemaVersions);
                        break;
                    case "files":
                        DataPackJson.ParseStringArrayRaw(value, manifest.Files);
                        break;
                }
            });

            // The loop checks formatVersion only when the key appears. This check catches a
            // manifest that never set it and whose fresh value is not positive.
            if (manifest.FormatVersion <= 0)
                throw new System.Security.SecurityException("数据包 manifest 缺少 formatVersion。");
        }

        private static void ParseFileHashes(string raw, Dictionary<string, string> hashes)
        {
            DataPackJson.ForEachTopLevelPair(raw, (key, value) =>
            {
                var hash = ReadStringContent(value);
                // A value is stored as written, in either letter case, without folding. A repeated
                // file name keeps the last hash.
                if (!DataPackJson.IsHex64(hash))
                    throw new System.Security.SecurityException("数据包 fileHashes 值非法（须 64 位 hex）。");
                hashes[key] = hash;
            });
        }

        private static void ParseSchemaVersions(string raw, Dictionary<string, int> versions)
        {
            DataPackJson.ForEachTopLevelPair(raw, (key, value) =>
            {
                // Every value must be a bare integer: {"notes": 3} maps notes to 3, while the
                // string "3" fails ParseInt.
                versions[key] = ParseInt(value);
            });
        }

        private static int ParseInt(string raw)
        {
            // Trimming matters because ForEachTopLevelPair can pass scalars with trailing
            // whitespace. Values such as 3.0 or 1e2 fail, and a null value is reported as an empty
            // field.
            if (!int.TryParse(raw == null ? string.Empty : raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                throw new System.Security.SecurityException("数据包 manifest 数字字段非法: " + (raw ?? string.Empty));
            return value;
        }

        internal static string ReadStringContent(string raw)
        {
            if (raw == null)
                return null;
            var trimmed = raw.Trim();
            // Returns null for an absent value and for any non-string JSON such as 5 or true. For
            // "abc" it returns abc with escapes decoded, ignoring any text after the closing
            // quote.
            if (trimmed.Length < 2 || trimmed[0] != '"')
                return null;
            var i = 0;
            return DataPackJson.ReadEscapedString(trimmed, ref i);
        }
    }
}
