/*
 * Brings a SQLite database up to date by running numbered .sql files from one folder that are not
 * yet recorded in a SchemaVersions table. MigrateToLatest opens one connection and passes it to
 * the other methods in a fixed order. It creates the tracking table if absent, reads the recorded
 * versions, parses the script files, then applies the unrecorded ones in ascending version order.
 * Each script runs in its own transaction together with the insert of its version row. A failure
 * rolls back only that script and stops the run, and earlier scripts stay committed.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Serilog;

namespace NorveDex.Platform.Database
{
    /// <summary>
    /// 数据库迁移执行器：扫描目录 → 解析版本 → 调用 SQLite → 写入 SchemaVersions。
    /// </summary>
    public static class MigrationRunner
    {
        /// <summary>
        /// 执行数据库迁移。
        /// </summary>
        /// <param name="dbPath">SQLite 数据库路径（绝对路径）。</param>
        /// <param name="migrationsDir">迁移脚本目录（绝对路径）。</param>
        /// <exception cref="ArgumentException">参数为空。</exception>
        public static void MigrateToLatest(string dbPath, string migrationsDir)
        {
            if (string.IsNullOrWhiteSpace(dbPath))
                throw new ArgumentException("数据库路径不能为空。", nameof(dbPath));
            if (string.IsNullOrWhiteSpace(migrationsDir))
                throw new ArgumentException("迁移脚本目录不能为空。", nameof(migrationsDir));

            // A missing script folder counts as nothing to do, and the method returns before any
            // connection is opened.
            if (!Directory.Exists(migrationsDir))
            {
                Log.Warning("迁移脚本目录不存在: {MigrationsDir}，跳过迁移。", migrationsDir);
                return;
            }

            Log.Information("开始数据库迁移，数据库: {DbPath}，迁移目录: {MigrationsDir}", dbPath, migrationsDir);

            var connectionString = $"Data Source={dbPath};Version=3;";
            using (var conn = new SQLiteConnection(connectionString))
            {
                conn.Open();
                Log.Information("SQLite 连接已打开。");

                // 1. 确保 SchemaVersions 表存在
                EnsureSchemaVersionsTable(conn);

                // 2. 查询已应用的版本
                var appliedVersions = GetAppliedVersions(conn);
                Log.Information("已应用的迁移版本数: {Count}", appliedVersions.Count);

                // 3. 扫描迁移脚本目录
                var scripts = GetMigrationScripts(migrationsDir);
                Log.Information("发现迁移脚本数: {Count}", scripts.Count);

                // 4. 过滤并排序待执行脚本
                var pendingScripts = scripts
                    .Where(s => !appliedVersions.Contains(s.Version))
                    .OrderBy(s => s.Version)
                    .ToList();

                // Pending means every script whose version is unrecorded, not only those above the
                // highest one: with recorded versions 1, 2, 4 and files 1 through 5, the run
                // applies 3 and then 5. Ordering is numeric, so version 10 follows 9. An empty
                // list ends the run here.
                if (pendingScripts.Count == 0)
                {
                    Log.Information("没有待执行的迁移脚本，数据库已是最新版本。");
                    return;
                }

                // Scripts run one after another on the same connection. An exception from
                // ExecuteMigration leaves the loop, so later scripts are not attempted, and the
                // using block disposes the connection.
                Log.Information("待执行迁移脚本数: {Count}", pendingScripts.Count);

                // 5. 逐脚本执行
                foreach (var script in pendingScripts)
                    ExecuteMigration(conn, script);

                Log.Information("数据库迁移完成。");
            }
        }

        /// <summary>
        /// 确保 SchemaVersions 表存在。
        /// </summary>
        /// <param name="conn">已打开的 SQLite 连接。</param>
        public static void EnsureSchemaVersionsTable(SQLiteConnection conn)
        {
            // IF NOT EXISTS lets this run on every start, and Version as primary key makes SQLite
            // refuse a second row with the same number. A caller using these helpers directly must
            // call this before GetAppliedVersions, whose SELECT needs the table.
            var sql = @"
                CREATE TABLE IF NOT EXISTS SchemaVersions (
                    Version INTEGER PRIMARY KEY,
                    Description TEXT,
                    AppliedAt TEXT
                );";
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                cmd.ExecuteNonQuery();
            }
            Log.Information("SchemaVersions 表已确认存在。");
        }

        /// <summary>
        /// 获取已应用的版本列表。
        /// </summary>
        /// <param name="conn">SQLite 连接。</param>
        /// <returns>已应用的版本号列表。</returns>
        public static List<int> GetAppliedVersions(SQLiteConnection conn)
        {
            var versions = new List<int>();
            var sql = "SELECT Version FROM SchemaVersions ORDER BY Version;";
            using (var cmd = new SQLiteCommand(sql, conn))
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    versions.Add(reader.GetInt32(0));
                }
            }
            return versions;
        }

        /// <summary>
        /// 扫描迁移脚本目录，解析文件名版本。
        /// </summary>
        /// <param name="dir">迁移脚本目录。</param>
        /// <returns>解析后的脚本列表。</returns>
        public static List<MigrationScript> GetMigrationScripts(string dir)
        {
            var scripts = new List<MigrationScript>();
            // Only the top level of the folder is searched, so files in subfolders are ignored.
            var files = Directory.GetFiles(dir, "*.sql", SearchOption.TopDirectoryOnly);
            // A name must be digits, an underscore, then at least one more character before .sql,
            // matched without case. For example, 0007_add_index.sql yields version 7 and
            // description add_index, while init.sql or 7.sql is skipped with a warning.
            var regex = new Regex(@"^(\d+)_(.+)\.sql$", RegexOptions.IgnoreCase);

            foreach (var file in files)
            {
                var fileName = Path.GetFileName(file);
                var match = regex.Match(fileName);
                if (!match.Success)
                {
                    Log.Warning("跳过不符合命名规则的文件: {FileName}", fileName);
                    continue;
                }

                // Leading zeros drop when parsing, and a digit run beyond int range throws
                // OverflowException, which ends the run before any script is applied. Two files
                // with the same number are both listed, and whichever runs second fails its
                // version insert on the primary key.
                var version = int.Parse(match.Groups[1].Value);
                var description = match.Groups[2].Value;
                var sql = File.ReadAllText(file);

                scripts.Add(new MigrationScript
                {
                    Version = version,
                    Description = description,
                    Sql = sql
                });
                Log.Debug("解析迁移脚本: {FileName} → Version={Version}, Description={Description}", fileName, version, description);
            }

            return scripts;
        }

        /// <summary>
        /// 执行单个迁移脚本。
        /// </summary>
        /// <param name="conn">SQLite 连接。</param>
        /// <param name="script">迁移脚本。</param>
        public static void ExecuteMigration(SQLiteConnection conn, MigrationScript script)
        {
            Log.Information("开始执行迁移脚本: Version={Version}, Description={Description}", script.Version, script.Description);

            // The script and its SchemaVersions row share this transaction, so either both land or
            // neither does. A failed script leaves no version row and is picked up again on the
            // next run.
            using (var transaction = conn.BeginTransaction())
            {
                try
                {
                    // 执行迁移脚本
                    using (var cmd = new SQLiteCommand(script.Sql, conn, transaction))
                    {
                        cmd.ExecuteNonQuery();
                    }

                    // 记录版本
                    var insertSql = @"
                        INSERT INTO SchemaVersions (Version, Description, AppliedAt)
                        VALUES (@Version, @Description, @AppliedAt);";
                    using (var cmd = new SQLiteCommand(insertSql, conn, transaction))
                    {
                        cmd.Parameters.AddWithValue("@Version", script.Version);
                        cmd.Parameters.AddWithValue("@Description", script.Description);
                        // AppliedAt is stored as UTC text in year-month-day hour:minute:second
                        // form on a 24-hour clock.
                        cmd.Parameters.AddWithValue("@AppliedAt", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
                        cmd.ExecuteNonQuery();
                    }

                    transaction.Commit();
                    Log.Information("迁移脚本执行成功: Version={Version}, Description={Description}", script.Version, script.Description);
                }
                catch (Exception ex)
                {
                    // Rollback undoes whatever part of the script already ran. Then throw passes
                    // the original exception on with its stack, which stops MigrateToLatest.
                    transaction.Rollback();
                    Log.Error(ex, "迁移脚本执行失败，已回滚: Version={Version}, Description={Description}", script.Version, script.Description);
                    throw;
                }
            }
        }

        /// <summary>
        /// 迁移脚本模型。
        /// </summary>
        public class MigrationScript
        {
            /// <summary>
            /// 版本号。
            /// </summary>
            public int Version { get; set; }

            /// <summary>
            /// 脚本描述。
            /// </summary>
            public string Description { get; set; }

            /// <summary>
            /// SQL 语句。
            /// </summary>
            public string Sql { get; set; }
        }
    }
}
