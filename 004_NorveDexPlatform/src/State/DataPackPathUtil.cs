/*
 * Shared helpers for data packs: which file names qualify, where those files live around the data
 * root, reading a database's schema version, hashing, lowercase hex and minimal JSON text.
 * GetDataFiles and ResolveDataFilePath encode the same layout. Backup, export and import rely on
 * them to convert between bare file names and on-disk paths.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace NorveDex.Platform.State
{
    internal static class DataPackPathUtil
    {
        private const string DbExtension = ".db";

        internal const string ThemeFileName = "ui-theme.json";

        internal const string FilesPrefix = "files/";

        private static readonly string[] SensitiveNameTokens = { "key", "pem", "private", "secret" };

        /// <summary>
        /// A name qualifies only if it ends in .db or equals ui-theme.json, and contains none of
        /// the sensitive tokens anywhere, ignoring case. notes.db passes, while apikeys.db and
        /// monkey.db both fail on "key".
        /// </summary>
        internal static bool IsWhitelistedFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return false;
            }

            bool isDb = fileName.EndsWith(DbExtension, StringComparison.OrdinalIgnoreCase);
            bool isTheme = string.Equals(fileName, ThemeFileName, StringComparison.OrdinalIgnoreCase);
            if (!isDb && !isTheme)
            {
                return false;
            }

            return !ContainsSensitiveToken(fileName);
        }

        /// <summary>
        /// The files a pack covers, where the program keeps them: each plugin database at
        /// {dataRoot}\{pluginId}\{pluginId}.db (PluginContext.DataDir) and ui-theme.json beside
        /// the data root (ThemeSettingsManager). Only existing files are listed.
        /// </summary>
        internal static string[] GetDataFiles(string dataRoot)
        {
            var files = new List<string>();
            // Builds one candidate per immediate subdirectory, named after that directory; other
            // files in those folders are never picked up.
            foreach (string dir in Directory.GetDirectories(dataRoot))
            {
                files.Add(ResolveDataFilePath(dataRoot, Path.GetFileName(dir) + DbExtension));
            }

            files.Add(ResolveDataFilePath(dataRoot, ThemeFileName));
            return files.FindAll(File.Exists).ToArray();
        }

        /// <summary>
        /// Maps a pack file name ("files/" stripped) to its path on disk, see GetDataFiles.
        /// </summary>
        internal static string ResolveDataFilePath(string dataRoot, string fileName)
        {
            if (string.Equals(fileName, ThemeFileName, StringComparison.OrdinalIgnoreCase))
            {
                // Trailing separators are trimmed so the right parent is found: C:\App\Data\
                // becomes C:\App\Data, whose parent C:\App receives ui-theme.json. Without the
                // trim, GetDirectoryName would return C:\App\Data itself.
                string appDir = Path.GetDirectoryName(dataRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                // When the data root is a drive root, the parent is null and the result is the
                // bare, relative file name.
                return Path.Combine(appDir ?? string.Empty, ThemeFileName);
            }

            // For example, notes.db resolves to dataRoot\notes\notes.db.
            return Path.Combine(dataRoot, Path.GetFileNameWithoutExtension(fileName), fileName);
        }

        private static bool ContainsSensitiveToken(string fileName)
        {
            for (int i = 0; i < SensitiveNameTokens.Length; i++)
            {
                if (fileName.IndexOf(SensitiveNameTokens[i], StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Opens the database read-only and returns the highest Version in SchemaVersions. It
        /// returns 0 when the table is empty or missing; other SQLite errors propagate.
        /// </summary>
        internal static int ReadSchemaVersion(string dbPath)
        {
            if (!File.Exists(dbPath))
            {
                throw new FileNotFoundException("数据库文件不存在，无法读取 schema 版本。", dbPath);
            }

            int maxVersion = 0;
            var builder = new SQLiteConnectionStringBuilder
            {
                DataSource = dbPath,
                Version = 3,
                ReadOnly = true
            };

            using (var connection = new SQLiteConnection(builder.ConnectionString))
            {
                connection.Open();
                try
                {
                    using (var command = new SQLiteCommand("SELECT Version FROM SchemaVersions;", connection))
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            int version = reader.GetInt32(0);
                            if (version > maxVersion)
                            {
                                maxVersion = version;
                            }
                        }
                    }
                }
                catch (SQLiteException ex)
                {
                    // A missing table is recognised only by the text of the error message.
                    if (ex.Message.IndexOf("no such table", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return 0;
                    }

                    throw;
                }
            }

            return maxVersion;
        }

        internal static string ComputeFileSha256(string filePath)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                byte[] hash = sha.ComputeHash(stream);
                return ToHexLower(hash);
            }
        }

        /// <summary>
        /// Each byte becomes two lowercase hex digits, so a 32-byte SHA-256 gives 64 characters and
        /// 0x0A becomes 0a.
        /// </summary>
        internal static string ToHexLower(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            for (int i = 0; i < bytes.Length; i++)
            {
                sb.Append(bytes[i].ToString("x2"));
            }

            return sb.ToString();
        }

        internal static byte[] Utf8NoBom(string text)
        {
            return new UTF8Encoding(false).GetBytes(text);
        }

        internal static string JsonEscape(string value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            var sb = new StringBuilder(value.Length + 16);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"':
                        sb.Append("\\\"");
                        break;
                    case '\\':
                        sb.Append("\\\\");
                        break;
                    case '\b':
                        sb.Append("\\b");
                        break;
                    case '\f':
                        sb.Append("\\f");
                        break;
                    case '\n':
                        sb.Append("\\n");
                        break;
                    case '\r':
                        sb.Append("\\r");
                        break;
                    case '\t':
                        sb.Append("\\t");
                        break;
                    default:
                        if (c < 0x20)
                        {
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        }
                        else
                        {
                            sb.Append(c);
                        }

                        break;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// The key is not escaped; callers pass fixed literal names.
        /// </summary>
        internal static string JsonStringEntry(string key, string value)
        {
            return "\"" + key + "\":\"" + JsonEscape(value) + "\"";
        }

        internal static string JsonIntEntry(string key, int value)
        {
            return "\"" + key + "\":" + value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
