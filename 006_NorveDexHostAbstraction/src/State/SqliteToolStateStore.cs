/*
 * SQLite helpers. An abstract base class offers opening a connection, running a body in a
 * transaction, and parameterized read and execute helpers that take (name, value) tuples.
 * SqliteToolStateStore implements IToolStateStore with three tables: key/value settings, a run
 * log, and per-command parameters. Each public store method opens its own connection, runs one
 * statement and disposes it, and the first open on an instance creates the tables. Store methods
 * catch every exception, write a trace warning, and return null, an empty or partial list, or
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using NorveDex.Platform.Contracts.State;

namespace NorveDex.HostAbstraction.State
{
    /// <summary>SQLite 存储基类（纯管道不连 UI）：连接、事务与参数化执行助手。</summary>
    public abstract class SqliteRepositoryBase
    {
        protected readonly string DbPath;
        /// <summary>
        /// The path is kept as given and put into the connection string on every Open.
        /// </summary>
        protected SqliteRepositoryBase(string dbPath) { DbPath = dbPath; }

        protected SQLiteConnection Open()
        {
            var conn = new SQLiteConnection("Data Source=" + DbPath + ";Version=3;");
            conn.Open();
            return conn;
        }

        /// <summary>
        /// Commit runs only if body returns normally. If body throws, the transaction is disposed
        /// without a commit, so its work is rolled back and the exception propagates to the caller.
        /// </summary>
        protected static void InTx(SQLiteConnection conn, Action<SQLiteConnection, SQLiteTransaction> body)
        {
            if (conn == null) throw new ArgumentNullException("conn");
            if (body == null) throw new ArgumentNullException("body");
            using (var tx = conn.BeginTransaction())
            {
                body(conn, tx);
                tx.Commit();
            }
        }

        /// <summary>
        /// Only the first row is mapped; no rows gives default(T), e.g. null for string.
        /// </summary>
        protected static T Get<T>(SQLiteConnection conn, string sql, Func<SQLiteDataReader, T> map,
            params (string Name, object Value)[] args)
        {
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                AddParameters(cmd, args);
                using (var r = cmd.ExecuteReader())
                    return r.Read() ? map(r) : default(T);
            }
        }

        protected static int Exec(SQLiteConnection conn, string sql,
            params (string Name, object Value)[] args)
        {
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                AddParameters(cmd, args);
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// This overload binds the command to tx so it runs inside the transaction opened by InTx.
        /// </summary>
        protected static int Exec(SQLiteConnection conn, SQLiteTransaction tx, string sql,
            params (string Name, object Value)[] args)
        {
            using (var cmd = new SQLiteCommand(sql, conn, tx))
            {
                AddParameters(cmd, args);
                return cmd.ExecuteNonQuery();
            }
        }

        private static void AddParameters(SQLiteCommand cmd, (string Name, object Value)[] args)
        {
            if (args == null) return;
            // A null value is sent as DBNull so SQL sees NULL rather than a missing parameter.
            foreach (var a in args)
                cmd.Parameters.AddWithValue(a.Name, a.Value ?? DBNull.Value);
        }
    }

    /// <summary>v1 Json 文件状态存储（toolstate.json）的 SQLite 等价实现。私有助手纯管道，方法体与 v1 Json 同语义。</summary>
    public sealed class SqliteToolStateStore : IToolStateStore
    {
        private readonly string _dbPath;
        /// <summary>
        /// A null path is stored as an empty string, and DbPath returns it that way.
        /// </summary>
        public SqliteToolStateStore(string dbPath) { _dbPath = dbPath ?? string.Empty; }

        /// <summary>暴露数据库路径，供其他存储复用同一 SQLite 文件。</summary>
        public string DbPath { get { return _dbPath; } }

        private SQLiteConnection Open()
        {
            var conn = new SQLiteConnection("Data Source=" + _dbPath + ";Version=3;");
            conn.Open();
            // The schema statements run on the first successful open for this instance only, and
            // CREATE TABLE IF NOT EXISTS makes a rerun against an existing file harmless.
            if (!_schemaReady)
            {
                Exec(conn, Schema);
                _schemaReady = true;
            }
            return conn;
        }

        private bool _schemaReady;

        /// <summary>The three tables the store reads and writes, created on first use.</summary>
        private const string Schema =
            "CREATE TABLE IF NOT EXISTS AppConfig ([Key] TEXT PRIMARY KEY, [Value] TEXT);" +
            "CREATE TABLE IF NOT EXISTS ToolRunLog (Id INTEGER PRIMARY KEY AUTOINCREMENT, CommandId TEXT, StartedAt TEXT, Status TEXT, Message TEXT);" +
            "CREATE TABLE IF NOT EXISTS ToolParam (CommandId TEXT NOT NULL, [Key] TEXT NOT NULL, [Value] TEXT, PRIMARY KEY (CommandId, [Key]));";

        /// <summary>
        /// These private helpers mirror the base class ones but take KeyValuePair arguments, since
        /// this class does not inherit SqliteRepositoryBase.
        /// </summary>
        private static T Get<T>(SQLiteConnection conn, string sql, Func<SQLiteDataReader, T> map, params KeyValuePair<string, object>[] args)
        {
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                AddParameters(cmd, args);
                using (var r = cmd.ExecuteReader())
                    return r.Read() ? map(r) : default(T);
            }
        }

        private static int Exec(SQLiteConnection conn, string sql, params KeyValuePair<string, object>[] args)
        {
            using (var cmd = new SQLiteCommand(sql, conn))
            {
                AddParameters(cmd, args);
                return cmd.ExecuteNonQuery();
            }
        }

        private static void AddParameters(SQLiteCommand cmd, KeyValuePair<string, object>[] args)
        {
            if (args == null)
                return;
            foreach (var a in args)
                cmd.Parameters.AddWithValue(a.Key, a.Value ?? DBNull.Value);
        }

        /// <summary>
        /// A null key is bound as NULL, and "[Key] = NULL" matches no row, so Get(null) returns
        /// null; a missing key also returns null.
        /// </summary>
        public string Get(string key)
        {
            try
            {
                using (var conn = Open())
                    return Get(conn, "SELECT [Value] FROM AppConfig WHERE [Key] = @k", r => r.IsDBNull(0) ? null : r.GetString(0),
                        new KeyValuePair<string, object>("@k", key));
            }
            catch (Exception ex) { Trace.TraceWarning("[SqliteToolStateStore] Get({0}) failed: {1}", key, ex.Message); return null; }
        }

        /// <summary>
        /// A null value is stored as an empty string, so a later Get returns "" rather than null.
        /// </summary>
        public void Set(string key, string value)
        {
            try
            {
                using (var conn = Open())
                    Exec(conn, "INSERT OR REPLACE INTO AppConfig ([Key], [Value]) VALUES (@k, @v)",
                        new KeyValuePair<string, object>("@k", key),
                        new KeyValuePair<string, object>("@v", value ?? string.Empty));
            }
            catch (Exception ex) { Trace.TraceWarning("[SqliteToolStateStore] Set({0}) failed: {1}", key, ex.Message); }
        }

        /// <summary>
        /// StartedAt is local time as text with a 24-hour clock, e.g. "2024-01-05 14:03:09", so
        /// text order matches time order.
        /// </summary>
        public void Log(string commandId, string status, string message)
        {
            try
            {
                using (var conn = Open())
                    Exec(conn,
                        "INSERT INTO ToolRunLog (CommandId, StartedAt, Status, Message) VALUES (@c, @t, @s, @m)",
                        new KeyValuePair<string, object>("@c", commandId ?? string.Empty),
                        new KeyValuePair<string, object>("@t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")),
                        new KeyValuePair<string, object>("@s", status ?? string.Empty),
                        new KeyValuePair<string, object>("@m", message ?? string.Empty));
            }
            catch (Exception ex) { Trace.TraceWarning("[SqliteToolStateStore] Log({0}) failed: {1}", commandId, ex.Message); }
        }

        /// <summary>
        /// Rows come newest first by Id; with Ids 1 to 10 and count 3 the list is 10, 9, 8. A count
        /// of zero or less returns an empty list without opening the database.
        /// </summary>
        public IReadOnlyList<ToolRunLogDto> Recent(int count)
        {
            var list = new List<ToolRunLogDto>();
            if (count <= 0) return list;
            try
            {
                using (var conn = Open())
                using (var cmd = new SQLiteCommand(
                    "SELECT Id, CommandId, StartedAt, Status, Message FROM ToolRunLog ORDER BY Id DESC LIMIT @n", conn))
                {
                    cmd.Parameters.AddWithValue("@n", count);
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            list.Add(new ToolRunLogDto
                            {
                                Id = r.GetInt64(0),
                                CommandId = r.IsDBNull(1) ? null : r.GetString(1),
                                StartedAt = r.IsDBNull(2) ? null : r.GetString(2),
                                Status = r.IsDBNull(3) ? null : r.GetString(3),
                                Message = r.IsDBNull(4) ? null : r.GetString(4),
                            });
                        }
                    }
                }
            }
            catch (Exception ex) { Trace.TraceWarning("[SqliteToolStateStore] Recent({0}) failed: {1}", count, ex.Message); }
            return list;
        }

        /// <summary>
        /// Null commandId or key is read as an empty string, matching how SetParam stores them, so
        /// a null round-trips as the same row.
        /// </summary>
        public string GetParam(string commandId, string key)
        {
            try
            {
                using (var conn = Open())
                    return Get(conn, "SELECT [Value] FROM ToolParam WHERE CommandId = @c AND [Key] = @k",
                        r => r.IsDBNull(0) ? null : r.GetString(0),
                        new KeyValuePair<string, object>("@c", commandId ?? string.Empty),
                        new KeyValuePair<string, object>("@k", key ?? string.Empty));
            }
            catch (Exception ex) { Trace.TraceWarning("[SqliteToolStateStore] GetParam({0},{1}) failed: {2}", commandId, key, ex.Message); return null; }
        }

        public void SetParam(string commandId, string key, string value)
        {
            try
            {
                using (var conn = Open())
                    Exec(conn, "INSERT OR REPLACE INTO ToolParam (CommandId, [Key], [Value]) VALUES (@c, @k, @v)",
                        new KeyValuePair<string, object>("@c", commandId ?? string.Empty),
                        new KeyValuePair<string, object>("@k", key ?? string.Empty),
                        new KeyValuePair<string, object>("@v", value ?? string.Empty));
            }
            catch (Exception ex) { Trace.TraceWarning("[SqliteToolStateStore] SetParam({0},{1}) failed: {2}", commandId, key, ex.Message); }
        }
    }
}
