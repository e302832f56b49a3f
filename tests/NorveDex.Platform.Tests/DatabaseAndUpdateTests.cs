/*
 * Checks the migration runner and the plugin update helpers on temp folders. Migrations run in
 * file-name order, each only once, and are recorded in SchemaVersions by number; a failing script
 * is rolled back and not recorded. Pending button DLLs are moved into place, with the replaced
 * files kept under OLD_File. Package extraction refuses any entry that would land outside the
 * target.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.IO.Compression;
using System.Security;
using NorveDex.Platform.Database;
using NorveDex.Platform.Update;
using Xunit;

namespace NorveDex.Platform.Tests
{
    public class DatabaseAndUpdateTests
    {
        /// <summary>
        /// Pooling is off, so no connection keeps the database open between checks.
        /// </summary>
        private static object Scalar(string db, string sql)
        {
            using (var c = new SQLiteConnection("Data Source=" + db + ";Pooling=False"))
            {
                c.Open();
                using (var cmd = new SQLiteCommand(sql, c)) return cmd.ExecuteScalar();
            }
        }

        [Fact]
        public void MigrateToLatestAppliesScriptsOnceInOrder()
        {
            string dir = PluginLoadingTests.NewDir("db");
            string migrations = Directory.CreateDirectory(Path.Combine(dir, "migrations")).FullName;
            // 002 needs the table 001 creates, so a wrong order fails.
            File.WriteAllText(Path.Combine(migrations, "002_seed.sql"), "INSERT INTO Note(Text) VALUES ('two');");
            File.WriteAllText(Path.Combine(migrations, "001_init.sql"), "CREATE TABLE Note(Text TEXT); INSERT INTO Note(Text) VALUES ('one');");
            // A .sql file without a number prefix is skipped; running it would fail.
            File.WriteAllText(Path.Combine(migrations, "readme.sql"), "THIS IS NOT SQL");
            string db = Path.Combine(dir, "sample.db");

            MigrationRunner.MigrateToLatest(db, migrations);
            // The second run finds both versions already recorded and applies nothing, so no rows
            // are duplicated.
            MigrationRunner.MigrateToLatest(db, migrations);

            Assert.Equal("one,two", Scalar(db, "SELECT group_concat(Text) FROM (SELECT Text FROM Note ORDER BY rowid)"));
            // Each version comes from the number at the start of its file name: 001 gives 1 and
            // 002 gives 2.
            Assert.Equal("1,2", Scalar(db, "SELECT group_concat(Version) FROM (SELECT Version FROM SchemaVersions ORDER BY Version)"));
        }

        [Fact]
        public void FailingMigrationRollsBackAndIsNotRecorded()
        {
            string dir = PluginLoadingTests.NewDir("db");
            string migrations = Directory.CreateDirectory(Path.Combine(dir, "migrations")).FullName;
            File.WriteAllText(Path.Combine(migrations, "001_init.sql"), "CREATE TABLE Note(Text TEXT);");
            File.WriteAllText(Path.Combine(migrations, "002_bad.sql"), "INSERT INTO Note(Text) VALUES ('half'); INSERT INTO Missing VALUES (1);");
            string db = Path.Combine(dir, "sample.db");

            // 001 succeeds and is recorded; 002 inserts a row and then fails on the missing table,
            // so its whole script is undone.
            Assert.ThrowsAny<Exception>(() => MigrationRunner.MigrateToLatest(db, migrations));

            Assert.Equal(0L, Scalar(db, "SELECT count(*) FROM Note"));
            Assert.Equal(1L, Scalar(db, "SELECT max(Version) FROM SchemaVersions"));
            // A missing migrations folder leaves nothing to do, and the database file is not
            // created.
            MigrationRunner.MigrateToLatest(Path.Combine(dir, "none.db"), Path.Combine(dir, "absent"));
            Assert.False(File.Exists(Path.Combine(dir, "none.db")));
        }

        [Fact]
        public void ApplyPendingAllMovesPendingDllsIntoBinAndKeepsTheOldOnes()
        {
            string plugins = PluginLoadingTests.NewDir("upd");
            string root = Path.Combine(plugins, "sample");
            Directory.CreateDirectory(Path.Combine(root, "bin"));
            Directory.CreateDirectory(Path.Combine(root, "pending"));
            File.WriteAllText(Path.Combine(root, "bin", "Tool.dll"), "old");
            File.WriteAllText(Path.Combine(root, "plugin.auth.Tool.dll"), "old-auth");
            File.WriteAllText(Path.Combine(root, "pending", "Tool.dll"), "new");
            File.WriteAllText(Path.Combine(root, "pending", "plugin.auth.Tool.dll"), "new-auth");
            // A plugin folder with no pending directory adds nothing to the count.
            Directory.CreateDirectory(Path.Combine(plugins, "empty"));

            // Returns 1 here for one plugin with two pending files; the auth file goes to the
            // plugin root, not into bin.
            Assert.Equal(1, ButtonDllUpdater.ApplyPendingAll(plugins, null));

            Assert.Equal("new", File.ReadAllText(Path.Combine(root, "bin", "Tool.dll")));
            Assert.Equal("new-auth", File.ReadAllText(Path.Combine(root, "plugin.auth.Tool.dll")));
            Assert.Empty(Directory.GetFiles(Path.Combine(root, "pending")));
            // The old copies are moved into a dll-update-* folder under OLD_File instead of being
            // deleted.
            string[] kept = Directory.GetDirectories(Path.Combine(root, "OLD_File"), "dll-update-*");
            Assert.Equal("old", File.ReadAllText(Path.Combine(Assert.Single(kept), "Tool.dll")));
            Assert.Equal("old-auth", File.ReadAllText(Path.Combine(kept[0], "plugin.auth.Tool.dll")));
            // With pending now empty, a second call applies nothing.
            Assert.Equal(0, ButtonDllUpdater.ApplyPendingAll(plugins, null));
        }

        [Fact]
        public void UpdatePackageExtractionRefusesEntriesOutsideTheTarget()
        {
            string dir = PluginLoadingTests.NewDir("zip");
            string zip = Path.Combine(dir, "p.zip");
            using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                using (var w = new StreamWriter(z.CreateEntry("bin/Tool.dll").Open())) w.Write("dll");
                // An entry path starting with ../ would resolve outside dest.
                using (var w = new StreamWriter(z.CreateEntry("../evil.dll").Open())) w.Write("x");
            }
            string dest = Path.Combine(dir, "out");

            Assert.Throws<SecurityException>(() => UpdatePackageVerifier.ExtractPackageSafe(zip, dest));
            Assert.False(File.Exists(Path.Combine(dir, "evil.dll")));
            // Not even the valid entry is left in dest after the refusal.
            Assert.False(File.Exists(Path.Combine(dest, "bin", "Tool.dll")));
        }
    }
}
