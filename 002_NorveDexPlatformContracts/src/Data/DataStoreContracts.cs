/*
 * Data-access contracts: a manager resolves databases by name to paths and opened stores, reads
 * and migrates their schema version, and backs up and validates them. A packager exports a named
 * database to a directory and imports one from a zip path. A store runs SQL with a parameter
 * sequence and returns an int, a single object or a list of rows.
 */
using System;
using System.Collections.Generic;

namespace NorveDex.Platform.Contracts.Data
{
    public interface IDataStore
    {
        string DbPath { get; }
        int Exec(string sql, IEnumerable<DataParam> parameters);
        object Get(string sql, IEnumerable<DataParam> parameters);
        IReadOnlyList<DataRow> Query(string sql, IEnumerable<DataParam> parameters);
        /// <summary>
        /// Passes the action an IDataStore to run against; both the action and the method report
        /// through a bool.
        /// </summary>
        bool InTx(Func<IDataStore, bool> action);
    }
    public interface IDatabaseManager
    {
        string DataRoot { get; }
        string GetDatabasePath(string databaseName);
        IDataStore Open(string databaseName);
        int GetSchemaVersion(string databaseName);
        /// <summary>
        /// The target version is an int on the same scale that GetSchemaVersion returns.
        /// </summary>
        void Migrate(string databaseName, int targetVersion);
        string Backup(string databaseName);
        void Validate(string databaseName);
        IReadOnlyList<string> ListDatabases();
    }
    public interface IDataPackager
    {
        string Export(string databaseName, string destDirectory);
        string Import(string zipPath);
    }
}
