/*
 * Defines serializable data-access shapes: a named parameter, and a row of column values read
 * case-insensitively through typed getters. It also holds fixed folder names that build the data,
 * logs and backup paths under the user's ApplicationData folder, and a manifest describing an
 * exported data pack. Row getters return null or false for a missing column instead of throwing.
 * The manifest starts with empty, non-null collections.
 */
using System;
using System.Collections.Generic;

namespace NorveDex.Platform.Contracts.Data
{
    [Serializable]
    public sealed class DataParam
    {
        public string Name;
        public object Value;

        public DataParam()
        {
        }

        public DataParam(string name, object value)
        {
            Name = name;
            Value = value;
        }
    }

    [Serializable]
    public sealed class DataRow
    {
        /// <summary>
        /// Public and reassignable, so it may be set to null or to a dictionary without the
        /// case-insensitive comparer; GetValue guards only the null case.
        /// </summary>
        public IReadOnlyDictionary<string, object> Values;

        public DataRow()
        {
            Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        public DataRow(IDictionary<string, object> values)
        {
            // Copies the entries into a new OrdinalIgnoreCase dictionary, so later changes to the
            // caller's dictionary are not seen. A null source gives an empty row, and source keys
            // that differ only by case, such as "Id" and "ID", make the Dictionary constructor
            // throw ArgumentException.
            Values = new Dictionary<string, object>(values ?? new Dictionary<string, object>(), StringComparer.OrdinalIgnoreCase);
        }

        public object GetValue(string column)
        {
            if (Values == null)
            {
                return null;
            }
            object value;
            // A missing column gives null, the same result as a column stored with a null value.
            return Values.TryGetValue(column, out value) ? value : null;
        }

        public string GetString(string column)
        {
            // Uses a cast, not a conversion: a stored long 5 gives null here, not "5".
            return GetValue(column) as string;
        }

        public long? GetInt64(string column)
        {
            var value = GetValue(column);
            // Convert.ToInt64 handles numbers and numeric strings: int 5 gives 5, "42" gives 42,
            // and double 2.5 rounds to even, giving 2; a non-numeric string throws
            // FormatException.
            return value == null ? (long?)null : Convert.ToInt64(value);
        }

        public bool GetBoolean(string column)
        {
            var value = GetValue(column);
            // Missing or null gives false; otherwise Convert.ToBoolean applies, so "true" gives
            // true and any nonzero number gives true.
            return value != null && Convert.ToBoolean(value);
        }
    }

    public static class DataRoot
    {
        public const string AppDataEnvVar = "APPDATA";
        public const string AppFolder = "NorveDex";
        public const string DataFolder = "Data";
        public const string LogsFolder = "logs";
        public const string BackupFolder = "backup";

        public static string GetDataRootPath()
        {
            // Built from the ApplicationData folder, giving <ApplicationData>\NorveDex\Data. The
            // logs and backup paths sit directly under it.
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppFolder, DataFolder);
        }

        public static string GetLogsPath()
        {
            // Path.Combine only builds the string; no directory is created here.
            return System.IO.Path.Combine(GetDataRootPath(), LogsFolder);
        }

        public static string GetBackupPath()
        {
            return System.IO.Path.Combine(GetDataRootPath(), BackupFolder);
        }
    }

    [Serializable]
    public sealed class DataPackManifest
    {
        public int FormatVersion;
        public DateTime ExportedAtUtc;
        public string AddinVersion;
        public List<string> Plugins;
        public Dictionary<string, int> SchemaVersions;
        public List<string> Files;

        public DataPackManifest()
        {
            // Reads DateTime.UtcNow directly, so a provider set on ContractsClock does not change
            // this stamp.
            ExportedAtUtc = DateTime.UtcNow;
            Plugins = new List<string>();
            // Schema version keys are matched without regard to case, so "Core" and "core" name
            // the same entry.
            SchemaVersions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            Files = new List<string>();
        }
    }
}
