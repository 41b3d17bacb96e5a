/*
 * Checks the belt item file on disk. A fresh Host process starts on a version 1 file and then on a
 * truncated file, and the saved file text is asserted after each run. Inside the shared game
 * process, BeltStore export and import are checked for escaped names, clamped counts and
 * out-of-range ids read back as 0. The two classes share no state: the first uses its own process
 * and temporary game folder, while the second returns the shared BeltStore to its defaults in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace PEAK_Tool_Belt.Tests
{
    public class BeltFileTests
    {
        /// <summary>
        /// The four default entries exactly as they are saved: one per line, eight-space indent, a
        /// comma after every entry but the last. Tests match this as a substring of the file.
        /// </summary>
        private const string Defaults = "{\"id\": 14, \"prefab\": \"Binoculars\", \"isProtected\": true, \"count\": 1},\n"
            + "        {\"id\": 15, \"prefab\": \"Bugle\", \"isProtected\": true, \"count\": 1},\n"
            + "        {\"id\": 23, \"prefab\": \"Compass\", \"isProtected\": true, \"count\": 1},\n"
            + "        {\"id\": 34, \"prefab\": \"Guidebook\", \"isProtected\": true, \"count\": 1}\n";

        [Fact]
        public void VersionOneFileIsMigratedAndDamagedFileGivesDefaultsAndIsKept()
        {
            using var host = new Host();
            // Sixteen prefabs with ids 1 to 16, all with oneTime false. The assertions below
            // expect this version 1 list to come back as the four defaults, not as sixteen
            // entries, with the file rewritten as version 2.
            string[] old = { "Binoculars", "Bugle", "Compass", "Conch", "Flare", "Frisbee", "Guidebook", "Lantern",
                             "Megaphone", "Piton", "Passport", "RopeSpool", "SeagullFlag", "SportsDrink", "TrailMix", "TurtleFlag" };
            File.WriteAllText(host.ItemsFile, "{\"version\": 1, \"items\": ["
                + string.Join(",", old.Select((p, i) => "{\"id\": " + (i + 1) + ", \"prefab\": \"" + p + "\", \"oneTime\": false}")) + "]}");
            Assert.Contains("Belt list has 4 saved item(s).", host.Run("quit"));
            Assert.Contains("\"version\": 2,", File.ReadAllText(host.ItemsFile));
            Assert.Contains(Defaults, File.ReadAllText(host.ItemsFile));

            // oneTime true is expected to become isProtected false and oneTime false to become
            // true. A missing count becomes 1, count 3 is kept, and the entry order stays as
            // written.
            File.WriteAllText(host.ItemsFile, "{\"version\": 1, \"items\": [{\"id\": 32, \"prefab\": \"Flare\", \"oneTime\": true}, "
                + "{\"id\": 14, \"prefab\": \"Binoculars\", \"oneTime\": false}, {\"id\": 40, \"prefab\": \"TrailMix\", \"oneTime\": true, \"count\": 3}]}");
            Assert.Contains("Belt resolved 3 slot(s).", host.Run("quit"));
            // Line endings are changed to \n before comparing, so the exact-text check holds
            // however the file was written.
            Assert.Equal("{\n    \"version\": 2,\n    \"items\": [\n"
                + "        {\"id\": 32, \"prefab\": \"Flare\", \"isProtected\": false, \"count\": 1},\n"
                + "        {\"id\": 14, \"prefab\": \"Binoculars\", \"isProtected\": true, \"count\": 1},\n"
                + "        {\"id\": 40, \"prefab\": \"TrailMix\", \"isProtected\": false, \"count\": 3}\n    ]\n}\n",
                File.ReadAllText(host.ItemsFile).Replace("\r\n", "\n"));

            // Truncated JSON. The run must log a warning, fall back to the four defaults, and
            // leave the damaged text on disk byte for byte.
            File.WriteAllText(host.ItemsFile, "{\"version\": 2, \"items\": [{\"id\": 3");
            string log = host.Run("quit");
            Assert.Contains("[Warning:PEAK Tool Belt] Could not load belt item list: ", log);
            Assert.Contains("Belt list has 4 saved item(s).", log);
            Assert.Equal("{\"version\": 2, \"items\": [{\"id\": 3", File.ReadAllText(host.ItemsFile));
        }
    }

    [Collection("game")]
    public class BeltStoreFileTests
    {
        private readonly Game _game;

        public BeltStoreFileTests(Game game) { _game = game; }

        [Fact]
        public void WrittenListReadsBackEscapedAndClampedWithBadIdsZeroed()
        {
            _game.Fresh();
            // A unique temporary file per run; it is removed in the finally block even when an
            // assertion fails.
            string path = Path.Combine(Path.GetTempPath(), "ptb-belt-" + Guid.NewGuid().ToString("N") + ".json");
            List<BeltPick> picks;
            string error;
            try
            {
                // Counts of 150 and 0 are expected to read back as 99 and 1. The name holds a
                // quote and a backslash, so it only survives if export escapes them. Binoculars is
                // expected first on read-back although it was written second.
                BeltStore.ReplaceLocal(new List<BeltPick>
                {
                    new BeltPick { ItemId = 70, PrefabName = "Odd \"quoted\" \\ name", Protected = false, Count = 150 },
                    new BeltPick { ItemId = 14, PrefabName = "Binoculars", Protected = true, Count = 0 }
                });
                Assert.True(BeltStore.TryExport(path, out error));
                Assert.True(BeltStore.TryImport(path, out picks, out error));
                Assert.Equal(new[] { "Binoculars|14|True|1", "Odd \"quoted\" \\ name|70|False|99" },
                             picks.Select(p => p.PrefabName + "|" + p.ItemId + "|" + p.Protected + "|" + p.Count));

                // Ids of -1 and 70000 fall outside 0..65535 and are expected as 0, while 65535 is
                // kept. Count 0 becomes 1, 500 becomes 99 and a missing count becomes 1. A missing
                // isProtected reads as false.
                File.WriteAllText(path, "{\"version\": 2, \"items\": [{\"id\": -1, \"prefab\": \"A\", \"count\": 0}, "
                    + "{\"id\": 70000, \"prefab\": \"B\", \"count\": 500}, {\"id\": 65535, \"prefab\": \"C\", \"isProtected\": true}]}");
                Assert.True(BeltStore.TryImport(path, out picks, out error));
                Assert.Equal(new[] { "A|0|False|1", "B|0|False|99", "C|65535|True|1" },
                             picks.Select(p => p.PrefabName + "|" + p.ItemId + "|" + p.Protected + "|" + p.Count));
            }
            finally
            {
                File.Delete(path);
                // The store belongs to the shared "game" fixture, so it is put back to its
                // defaults for the tests that follow.
                BeltStore.ResetDefaults();
            }
        }
    }
}
