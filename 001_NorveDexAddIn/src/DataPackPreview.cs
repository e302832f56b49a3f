/*
 * Previews a data pack before import by opening the zip and reading only its root manifest.json,
 * without extracting or checking any data file. Read decodes that entry, ParseTopLevel collects
 * the raw text of the "manifest", "fileHashes" and "overallSha256" keys, and ParseManifestObject
 * and ParseStringMap fill a Result from them. Every failure, thrown or detected, ends up as text
 * in Result.Error rather than escaping to the caller. FormatManifest is meant to run after Read
 * returns with no Error, because it reads Manifest without a null check.
 */
namespace NorveDex.AddIn
{
    using System.IO;
    using System.IO.Compression;
    using System.Text;
    using NorveDex.Platform.Contracts.Data;
    using NorveDex.Platform.State;

    /// <summary>
    /// 数据导入前置门禁的只读预检：仅打开 zip 中的 manifest.json 读取清单 + 文件清单，
    /// 不做哈希校验、不解压数据文件、不触碰任何库/引用。任何异常一律转为失败 Result（由调用方提示）。
    /// </summary>
    internal static class DataPackPreview
    {
        /// <summary>
        /// Exact match only: a manifest declaring formatVersion 2 is rejected with the message
        /// ending in "2".
        /// </summary>
        private const int SupportedFormatVersion = 1;

        /// <summary>
        /// A Result whose Error is null carries a Manifest, a 64-character OverallSha256 and a
        /// non-null FileHashes map, which may be empty.
        /// </summary>
        internal static Result Read(string zipPath)
        {
            var result = new Result();
            try
            {
                // A blank path or a missing file is reported before any attempt to open the
                // archive.
                if (string.IsNullOrWhiteSpace(zipPath) || !File.Exists(zipPath))
                {
                    result.Error = "所选文件不存在或不可读，请重新选择数据包。";
                    return result;
                }

                // A null return means the archive has no such entry; a corrupt or non-zip file
                // throws instead and lands in the outer catch.
                byte[] manifestBytes = ReadEntryBytes(zipPath, "manifest.json");
                if (manifestBytes == null)
                {
                    result.Error = "数据包内缺少 manifest.json（损坏包或非数据导出产物）。";
                    return result;
                }

                string json = Encoding.UTF8.GetString(manifestBytes);
                ParseTopLevel(json, result);
                // Backstop so that a Result with no Error always has a Manifest to show.
                if (result.Error == null && result.Manifest == null)
                {
                    result.Error = "manifest.json 缺少 manifest 对象（结构非法）。";
                }
                return result;
            }
            catch (System.Exception ex)
            {
                result.Error = "读取数据包失败：" + ex.Message;
                return result;
            }
        }

        /// <summary>
        /// GetEntry matches the full entry path, so a manifest.json inside a subfolder is not found
        /// and yields null.
        /// </summary>
        private static byte[] ReadEntryBytes(string zipPath, string entryName)
        {
            // The entry is copied fully into memory so both the entry stream and the archive can
            // be closed before the bytes are returned.
            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                ZipArchiveEntry entry = archive.GetEntry(entryName);
                if (entry == null)
                {
                    return null;
                }

                using (Stream stream = entry.Open())
                using (var buffer = new MemoryStream())
                {
                    stream.CopyTo(buffer);
                    return buffer.ToArray();
                }
            }
        }

        /// <summary>
        /// Unknown top-level keys are ignored, and a repeated key keeps its last value. This method
        /// reports problems only through result.Error and never throws.
        /// </summary>
        private static void ParseTopLevel(string json, Result result)
        {
            string manifestRaw = null;
            string hashesRaw = null;
            string overallRaw = null;

            try
            {
                DataPackJson.ForEachTopLevelPair(json, (key, raw) =>
                {
                    if (key == "manifest")
                    {
                        manifestRaw = raw;
                    }
                    else if (key == "fileHashes")
                    {
                        hashesRaw = raw;
                    }
                    else if (key == "overallSha256")
                    {
                        overallRaw = raw;
                    }
                });
            }
            catch (System.Exception ex)
            {
                result.Error = "manifest.json 顶层结构非法：" + ex.Message;
                return;
            }

            // Only the manifest object is mandatory here; a missing fileHashes becomes an empty
            // map further down.
            if (manifestRaw == null)
            {
                result.Error = "manifest.json 缺少 manifest 对象（结构非法）。";
                return;
            }

            try
            {
                var manifest = new Platform.Contracts.Data.DataPackManifest();
                ParseManifestObject(manifestRaw, manifest);

                if (manifest.FormatVersion != SupportedFormatVersion)
                {
                    result.Error = "数据包格式版本不支持：" + manifest.FormatVersion.ToString();
                    return;
                }

                // Must read as a string passing IsHex64; per the message, a 40-character digest is
                // refused.
                string overall = DataPackManifestParse.ReadStringContent(overallRaw);
                if (overall == null || !DataPackJson.IsHex64(overall))
                {
                    result.Error = "manifest.json overallSha256 缺失或非法（须 64 位 hex）。";
                    return;
                }

                // If ParseStringMap then throws, Manifest and OverallSha256 stay set while Error
                // is also set, so callers must test Error rather than Manifest.
                result.Manifest = manifest;
                result.OverallSha256 = overall;
                result.FileHashes = ParseStringMap(hashesRaw);
            }
            catch (System.Exception ex)
            {
                result.Error = "manifest.json 字段解析失败：" + ex.Message;
            }
        }

        /// <summary>
        /// Each recognized key fills one manifest member and unknown keys are skipped. Any
        /// FormatException thrown here is caught by ParseTopLevel and reported as a field parse
        /// failure.
        /// </summary>
        private static void ParseManifestObject(string raw, Platform.Contracts.Data.DataPackManifest manifest)
        {
            DataPackJson.ForEachTopLevelPair(raw, (key, valueRaw) =>
            {
                if (key == "formatVersion")
                {
                    int fmt;
                    // The raw token is parsed directly, so 1 passes, while 0, -3 or a quoted "1"
                    // are rejected.
                    if (!int.TryParse(valueRaw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out fmt) || fmt <= 0)
                    {
                        throw new System.FormatException("formatVersion 非法。");
                    }

                    manifest.FormatVersion = fmt;
                }
                else if (key == "exportedAtUtc")
                {
                    string s = DataPackManifestParse.ReadStringContent(valueRaw);
                    System.DateTime dt;
                    // RoundtripKind keeps the kind written in the text, so a value ending in Z
                    // parses with Kind Utc.
                    if (s == null || !System.DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out dt))
                    {
                        throw new System.FormatException("exportedAtUtc 非法。");
                    }

                    manifest.ExportedAtUtc = dt;
                }
                else if (key == "addinVersion")
                {
                    // Stored as returned; a null here is shown as a placeholder by FormatManifest.
                    manifest.AddinVersion = DataPackManifestParse.ReadStringContent(valueRaw);
                }
                else if (key == "plugins")
                {
                    // Names are added to the manifest's existing list instead of replacing it.
                    DataPackJson.ParseStringArrayRaw(valueRaw, manifest.Plugins);
                }
                else if (key == "schemaVersions")
                {
                    // Unlike formatVersion, zero or negative versions are accepted here; a
                    // repeated plugin id keeps its last value.
                    DataPackJson.ForEachTopLevelPair(valueRaw, (pluginId, versionRaw) =>
                    {
                        int ver;
                        if (!int.TryParse(versionRaw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out ver))
                        {
                            throw new System.FormatException("schemaVersions 值非法。");
                        }

                        manifest.SchemaVersions[pluginId] = ver;
                    });
                }
                else if (key == "files")
                {
                    DataPackJson.ParseStringArrayRaw(valueRaw, manifest.Files);
                }
            });
        }

        private static System.Collections.Generic.Dictionary<string, string> ParseStringMap(string raw)
        {
            // Ordinal keys make the lookup in FormatManifest exact, so "Data.csv" and "data.csv"
            // are different files.
            var map = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
            // An absent fileHashes key is not an error and yields an empty map.
            if (string.IsNullOrEmpty(raw))
            {
                return map;
            }

            DataPackJson.ForEachTopLevelPair(raw, (key, valueRaw) =>
            {
                // Every value must read as a string; a single numeric value rejects the whole
                // manifest.
                string v = DataPackManifestParse.ReadStringContent(valueRaw);
                if (v == null)
                {
                    throw new System.FormatException("映射值非法。");
                }

                map[key] = v;
            });
            return map;
        }

        // ---- 预览内容格式化 ----

        /// <summary>把预检 Result 格式化为确认对话框里的预览文本（注入摘要 = manifest 元数据 + 文件清单）。</summary>
        internal static string FormatManifest(Result result)
        {
            // Precondition: Manifest is non-null, which Read guarantees only when Error is null.
            var manifest = result.Manifest;
            var sb = new StringBuilder(512);

            sb.Append("格式版本：").Append(manifest.FormatVersion).AppendLine();
            // ToLocalTime treats an Unspecified kind as UTC; the fixed pattern with the invariant
            // culture keeps the layout independent of the user's locale.
            sb.Append("导出时间：").Append(manifest.ExportedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)).AppendLine();
            sb.Append("插件版本：").Append(manifest.AddinVersion ?? "(空)").AppendLine();
            sb.AppendLine();

            sb.Append("涉及插件（").Append(manifest.Plugins == null ? 0 : manifest.Plugins.Count).Append("）：");
            if (manifest.Plugins == null || manifest.Plugins.Count == 0)
            {
                sb.Append("（无）");
            }
            else
            {
                sb.Append(string.Join(", ", manifest.Plugins));
            }

            sb.AppendLine().AppendLine();
            sb.AppendLine("各库 Schema 版本：");
            if (manifest.SchemaVersions == null || manifest.SchemaVersions.Count == 0)
            {
                sb.AppendLine("  （无）");
            }
            else
            {
                foreach (var kv in manifest.SchemaVersions)
                {
                    sb.Append("  ").Append(kv.Key).Append(" → ").Append(kv.Value).AppendLine();
                }
            }

            sb.AppendLine();
            var files = manifest.Files ?? new System.Collections.Generic.List<string>();
            sb.Append("文件清单（").Append(files.Count).Append("）：").AppendLine();
            if (files.Count == 0)
            {
                sb.AppendLine("  （无）");
            }
            else
            {
                foreach (string fileName in files)
                {
                    // Hashes come only from the fileHashes map; a listed file without an entry is
                    // printed without a hash, and map entries for unlisted files are never shown.
                    string hash = null;
                    if (result.FileHashes != null)
                    {
                        result.FileHashes.TryGetValue(fileName, out hash);
                    }

                    sb.Append("  ").Append(fileName);
                    if (!string.IsNullOrEmpty(hash))
                    {
                        sb.Append("  SHA-256: ").Append(hash);
                    }

                    sb.AppendLine();
                }
            }

            sb.AppendLine();
            // OverallSha256 is always set after a successful Read, so the placeholder appears only
            // for a Result built some other way.
            sb.Append("整体 SHA-256：").Append(result.OverallSha256 ?? "(无)");
            return sb.ToString();
        }

        /// <summary>
        /// Plain carrier of the preview outcome: Error set means failure, otherwise the other three
        /// fields hold the parsed data.
        /// </summary>
        internal sealed class Result
        {
            internal Platform.Contracts.Data.DataPackManifest Manifest;
            internal System.Collections.Generic.Dictionary<string, string> FileHashes;
            internal string OverallSha256;
            internal string Error;
        }
    }
}
