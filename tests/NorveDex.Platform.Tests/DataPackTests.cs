/*
 * Builds a temp folder laid out like the program's data, with a notes database at schema version 2
 * and a theme file, and checks the data packager against it. Export followed by import restores
 * the packed contents over changed data, after first copying the current files into one backup
 * folder. A pack altered after export is refused before any file or backup is written, with a
 * SecurityException inside an InvalidOperationException. A pack whose schema version differs from
 * the local database is rejected, and local data stays as it was.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.IO.Compression;
using NorveDex.Platform.State;
using Xunit;

namespace NorveDex.Platform.Tests
{
    public class DataPackTests
    {
        // Layout the program writes: %AppData%\NorveDex\ui-theme.json and Data\<pluginId>\<pluginId>.db.
        private static string NewAppDir(out string dataRoot, out string db)
        {
            // The extra NorveDex level puts the theme file beside Data, one folder above the data
            // root the packager is given.
            string app = Path.Combine(Path.GetTempPath(), "ndx-pack-" + Guid.NewGuid().ToString("N"), "NorveDex");
            dataRoot = Path.Combine(app, "Data");
            db = Path.Combine(dataRoot, "notes", "notes.db");
            Directory.CreateDirectory(Path.GetDirectoryName(db));
            Sql(db, "CREATE TABLE SchemaVersions(Version INTEGER PRIMARY KEY); INSERT INTO SchemaVersions VALUES (2);" +
                "CREATE TABLE Note(Text TEXT); INSERT INTO Note VALUES ('packed');");
            File.WriteAllText(Path.Combine(app, "ui-theme.json"), "{\"name\":\"dark\"}");
            return app;
        }

        private static object Sql(string db, string sql)
        {
            // Pooling is off, so each call fully closes the database file before the next step
            // touches it.
            using (var c = new SQLiteConnection("Data Source=" + db + ";Pooling=False"))
            {
                c.Open();
                using (var cmd = new SQLiteCommand(sql, c)) return cmd.ExecuteScalar();
            }
        }

        [Fact]
        public void ExportPreviewAndImportOverExistingDataUseTheProgramsFilesAndTakeABackup()
        {
            string app = NewAppDir(out string dataRoot, out string db);
            var packager = new DataPackager(dataRoot, "1.0.0");

            // A null plugin id covers every plugin; paths in the pack sit under files/, and the
            // database appears by file name only.
            var preview = DataPackPreviewService.Preview(dataRoot, null);
            Assert.Null(preview.Error);
            Assert.Equal(new[] { "files/notes.db", "files/ui-theme.json" }, preview.Files);
            // The version reported is the 2 that was inserted into SchemaVersions.
            Assert.Equal(2, preview.SchemaVersions["notes"]);

            string zip = packager.Export(null, Path.Combine(app, "out"));
            Sql(db, "UPDATE Note SET Text = 'changed'");
            File.WriteAllText(Path.Combine(app, "ui-theme.json"), "{\"name\":\"light\"}");

            // Import returns the path of the database it restored.
            Assert.Equal(db, packager.Import(zip));
            Assert.Equal("packed", Sql(db, "SELECT Text FROM Note"));
            Assert.Equal("{\"name\":\"dark\"}", File.ReadAllText(Path.Combine(app, "ui-theme.json")));
            // Exactly one backup folder is made under Data\backup, holding the theme file and the
            // database as they were just before import.
            string backup = Assert.Single(Directory.GetDirectories(Path.Combine(dataRoot, "backup")));
            Assert.Equal("{\"name\":\"light\"}", File.ReadAllText(Path.Combine(backup, "ui-theme.json")));
            Assert.True(File.Exists(Path.Combine(backup, "notes.db")));
        }

        [Fact]
        public void TamperedPackIsRefusedBeforeAnythingIsWritten()
        {
            string app = NewAppDir(out string dataRoot, out string db);
            var packager = new DataPackager(dataRoot, "1.0.0");
            string zip = packager.Export("notes", Path.Combine(app, "out"));
            string unpacked = Path.Combine(app, "unpacked");
            ZipFile.ExtractToDirectory(zip, unpacked);
            // Rewrites one file and repacks it, so the pack's content no longer matches what was
            // exported.
            File.WriteAllText(Path.Combine(unpacked, "files", "ui-theme.json"), "{\"name\":\"evil\"}");
            File.Delete(zip);
            ZipFile.CreateFromDirectory(unpacked, zip);
            File.WriteAllText(Path.Combine(app, "ui-theme.json"), "{\"name\":\"light\"}");

            var ex = Assert.Throws<InvalidOperationException>(() => packager.Import(zip));
            Assert.IsType<System.Security.SecurityException>(ex.InnerException);
            Assert.Equal("{\"name\":\"light\"}", File.ReadAllText(Path.Combine(app, "ui-theme.json")));
            Assert.False(Directory.Exists(Path.Combine(dataRoot, "backup")));
        }

        [Fact]
        public void PackWithAnotherSchemaVersionThanTheLocalDatabaseIsRejected()
        {
            string app = NewAppDir(out string dataRoot, out string db);
            var packager = new DataPackager(dataRoot, "1.0.0");
            string zip = packager.Export(null, Path.Combine(app, "out"));
            // Raising the local version to 3 makes it differ from the pack's 2.
            Sql(db, "INSERT INTO SchemaVersions VALUES (3); UPDATE Note SET Text = 'local'");

            Assert.Throws<ArgumentException>(() => packager.Import(zip));
            Assert.Equal("local", Sql(db, "SELECT Text FROM Note"));
        }
    }
}
