/*
 * Serialises an export manifest and its file hashes into compact UTF-8 JSON by hand, so
 * DataPackExport gets a fixed text layout that it can hash and then patch by plain text
 * replacement.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using NorveDex.Platform.Contracts.Data;

namespace NorveDex.Platform.State
{
    internal static class DataPackManifestJson
    {
        /// <summary>
        /// The layout is
        /// {"manifest":{formatVersion,exportedAtUtc,addinVersion,plugins,schemaVersions,files},"fileHashes":{...},"overallSha256":"..."}.
        /// Strings go through JsonEscape, so a null addinVersion becomes an empty string.
        /// </summary>
        internal static byte[] Build(DataPackManifest manifest, Dictionary<string, string> fileHashes, string overallSha256)
        {
            StringBuilder sb = new StringBuilder(512);
            sb.Append("{\"manifest\":{");
            sb.Append(DataPackPathUtil.JsonIntEntry("formatVersion", manifest.FormatVersion)).Append(',');
            sb.Append(DataPackPathUtil.JsonStringEntry("exportedAtUtc",
                manifest.ExportedAtUtc.ToString("o", CultureInfo.InvariantCulture))).Append(',');
            sb.Append(DataPackPathUtil.JsonStringEntry("addinVersion", manifest.AddinVersion)).Append(',');
            sb.Append("\"plugins\":[");
            for (int i = 0; i < manifest.Plugins.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }

                sb.Append('"').Append(DataPackPathUtil.JsonEscape(manifest.Plugins[i])).Append('"');
            }

            sb.Append("],");
            sb.Append("\"schemaVersions\":{");
            bool first = true;
            // Walks Plugins rather than the dictionary, so key order follows the plugin list;
            // plugins without a version are left out.
            foreach (string pluginId in manifest.Plugins)
            {
                int version;
                if (!manifest.SchemaVersions.TryGetValue(pluginId, out version))
                {
                    continue;
                }

                if (!first)
                {
                    sb.Append(',');
                }

                first = false;
                sb.Append('"').Append(DataPackPathUtil.JsonEscape(pluginId)).Append("\":")
                    .Append(version.ToString(CultureInfo.InvariantCulture));
            }

            sb.Append("},");
            sb.Append("\"files\":[");
            for (int i = 0; i < manifest.Files.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }

                sb.Append('"').Append(DataPackPathUtil.JsonEscape(manifest.Files[i])).Append('"');
            }

            sb.Append("]},");

            sb.Append("\"fileHashes\":{");
            first = true;
            foreach (KeyValuePair<string, string> kv in fileHashes)
            {
                if (!first)
                {
                    sb.Append(',');
                }

                first = false;
                // Hash values are appended unescaped because they are hex digits produced by
                // ToHexLower.
                sb.Append('"').Append(DataPackPathUtil.JsonEscape(kv.Key)).Append("\":\"").Append(kv.Value).Append('"');
            }

            sb.Append("},");

            sb.Append(DataPackPathUtil.JsonStringEntry("overallSha256", overallSha256));
            sb.Append("}");

            return DataPackPathUtil.Utf8NoBom(sb.ToString());
        }
    }
}
