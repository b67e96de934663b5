/*
 * Checks the save layer: SaveStore reads and writes the records SaveSchema describes in a
 * Documents folder, and SaveShim reads and writes the same files as objects, the way the game
 * does. JSON export and import, backups, .dat folder imports and migration move records between
 * stores. Records are indexed by field name and hold uint, float and bool values, so assignments
 * use literals like 54u and 75.5f. GameStats gives the shim a class whose full name is
 * Tuffy.GameStats, which the foreign-file test expects in its error.
 */
using System.Runtime.Serialization;
using Tuffy.Core;
using Tuffy.Core.Saves;

namespace Tuffy
{
    /// <summary>Shaped like the game's own stats class, as BinaryFormatter names it.</summary>
    public class GameStats
    {
        /// <summary>
        /// Field names and types match the keys and values the stats record uses.
        /// </summary>
        public uint mostBones, bestTimeBones, totalBones;
        public float bestTime, bestAllBoneTime, totalTime;
    }
}

namespace Tuffy.Tests
{
    public class SaveTests
    {
        private static SaveStore Store(TestDir t) => new(t.P("game", "Documents"));

        [Fact]
        public void StoreAndGameShimReadEachOthersFiles()
        {
            using var t = new TestDir();
            var store = Store(t);
            // NewDefault fills every field; totalTime keeps its default of -1, as the shim shows
            // below.
            var rec = SaveSchema.NewDefault(SaveSchema.Stats);
            rec["mostBones"] = 54u;
            rec["bestTime"] = 75.5f;
            store.Write(SaveSchema.Stats, rec);

            // The shim reads the store's file as a GameStats object, so both sides use one format.
            var game = Assert.IsType<GameStats>(SaveShim.Deserialize(t.P("game", "Documents", "stats.dat")));
            Assert.Equal(54u, game.mostBones);
            Assert.Equal(75.5f, game.bestTime);
            Assert.Equal(-1f, game.totalTime);

            game.totalBones = 200;
            // The other direction: the shim's write keeps the values the store wrote and adds the
            // new total.
            SaveShim.Serialize(game, t.P("game", "Documents", "stats.dat"));
            var back = store.TryRead(SaveSchema.Stats, out var error);
            Assert.Null(error);
            Assert.Equal(200u, back!["totalBones"]);
            Assert.Equal(54u, back["mostBones"]);
        }

        [Fact]
        public void BlockedFileIsNotWritten()
        {
            using var t = new TestDir();
            // BlockedFiles is static, so the finally clears it to leave other tests unaffected.
            SaveShim.BlockedFiles.Add("stats.dat");
            try { SaveShim.Serialize(new GameStats(), t.P("stats.dat")); }
            finally { SaveShim.BlockedFiles.Clear(); }
            Assert.False(File.Exists(t.P("stats.dat")));
        }

        [Fact]
        public void DamagedOrForeignFileGivesAnErrorAndNoRecord()
        {
            using var t = new TestDir();
            var store = Store(t);
            // A missing file gives neither a record nor an error, while a file that is not a save
            // gives an error naming the file.
            Assert.Null(store.TryRead(SaveSchema.Options, out var none));
            Assert.Null(none);
            t.Write("game/Documents/options.dat", "not a save");
            Assert.Null(store.TryRead(SaveSchema.Options, out var error));
            Assert.StartsWith("options.dat", error);
            // A stats record under the options file's name is refused too.
            store.Write(SaveSchema.Stats, SaveSchema.NewDefault(SaveSchema.Stats));
            // A valid stats file copied over options.dat; the error names the type it found.
            File.Copy(t.P("game/Documents/stats.dat"), t.P("game/Documents/options.dat"), true);
            Assert.Null(store.TryRead(SaveSchema.Options, out error));
            Assert.Contains("Tuffy.GameStats", error);
        }

        [Fact]
        public void ResetAndRestoreLeaveBackups()
        {
            using var t = new TestDir();
            var store = Store(t);
            var rec = SaveSchema.NewDefault(SaveSchema.Deaths);
            rec["tuffiesExpired"] = 12u;
            store.Write(SaveSchema.Deaths, rec);

            // Reset puts the default of 1 back and leaves one backup that holds the old value 12.
            store.Reset(SaveSchema.Deaths);
            Assert.Equal(1u, store.TryRead(SaveSchema.Deaths, out _)!["tuffiesExpired"]);
            var first = Assert.Single(SaveStore.ListBackups());

            // Restoring also backs up the current file, so two backups exist; the first is now at
            // index 1, so ListBackups puts the newest first.
            store.Restore(first);
            Assert.Equal(12u, store.TryRead(SaveSchema.Deaths, out _)!["tuffiesExpired"]);
            var both = SaveStore.ListBackups();
            Assert.Equal(2, both.Count);
            Assert.Equal(first, both[1]);
            // An unknown backup name throws DirectoryNotFoundException.
            Assert.Throws<DirectoryNotFoundException>(() => store.Restore("nope"));
        }

        [Fact]
        public void JsonExportImportsBackTheSameValues()
        {
            using var t = new TestDir();
            var store = Store(t);
            var opts = SaveSchema.NewDefault(SaveSchema.Options);
            opts["musicOn"] = false;
            store.Write(SaveSchema.Options, opts);
            var stats = SaveSchema.NewDefault(SaveSchema.Stats);
            stats["totalTime"] = 1234.25f;
            store.Write(SaveSchema.Stats, stats);
            // Both written records go into one file, and ImportJson returns how many it wrote,
            // here 2.
            store.ExportJson(t.P("saves.json"));

            var other = new SaveStore(t.P("other", "Documents"));
            Assert.Equal(2, other.ImportJson(t.P("saves.json")));
            Assert.Equal(false, other.TryRead(SaveSchema.Options, out _)!["musicOn"]);
            Assert.Equal(1234.25f, other.TryRead(SaveSchema.Stats, out _)!["totalTime"]);

            t.Write("bad.json", "{\"stats\": {\"mostBones\": \"many\"}}");
            // A string where a uint is expected fails the whole import with
            // SerializationException.
            Assert.Throws<SerializationException>(() => other.ImportJson(t.P("bad.json")));
        }

        [Fact]
        public void DatFolderImportValidatesAndMigrationMoves()
        {
            using var t = new TestDir();
            Store(t).Write(SaveSchema.Options, SaveSchema.NewDefault(SaveSchema.Options));
            Store(t).ExportDat(t.P("vita", "RW", "Documents"));
            // FindSaveFolder locates the nested Documents folder, starting from the vita folder.
            var dir = SaveStore.FindSaveFolder(t.P("vita"), 4);
            Assert.Equal(t.P("vita", "RW", "Documents"), dir);

            var other = new SaveStore(t.P("other"));
            Assert.Equal(1, other.ImportDatFolder(dir!));
            t.Write("vita/RW/Documents/stats.dat", "junk");
            // A junk stats.dat makes the whole folder import throw instead of skipping that file.
            Assert.Throws<SerializationException>(() => other.ImportDatFolder(dir!));

            File.Delete(t.P("vita/RW/Documents/stats.dat"));
            var moved = new SaveStore(t.P("moved"));
            Assert.False(moved.AnySaves);
            // MigrateFrom moves the files rather than copying them: it counts the one file, and
            // the source is gone afterwards.
            Assert.Equal(1, moved.MigrateFrom(dir!));
            Assert.True(moved.AnySaves);
            Assert.False(File.Exists(t.P("vita/RW/Documents/options.dat")));
        }
    }
}
