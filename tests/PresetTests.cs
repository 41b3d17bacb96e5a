/*
 * Checks saving, listing, loading and deleting belt presets, both through the host's menu and by
 * calling BeltPresetStore directly. PresetTests saves "climb", then changes the belt on the same
 * host, loads the preset back and deletes it. PresetStoreTests run in the "game" collection: each
 * test calls _game.Fresh() first and removes the files it makes in a finally block. Refused calls
 * must give their exact error text and leave the local list at its four default items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace PEAK_Tool_Belt.Tests
{
    public class PresetTests
    {
        [Fact]
        public void PresetSavedInTheMenuLoadsBackFromTheListAndDeletes()
        {
            using var host = new Host();
            string log = host.Run("scene Airport", "press LeftControl J", "type PresetSave/TextField climb", "click Btn_Save_preset", "screen", "quit");

            Assert.Contains("Panel/Help: \"Saved preset \"climb\" in the Presets folder next to the plugin.\"", log);
            string climb = Path.Combine(host.Presets, "climb.json");
            // The saved preset is a byte-for-byte copy of the current items file.
            Assert.Equal(File.ReadAllText(host.ItemsFile), File.ReadAllText(climb));

            // Flare is checked (five items), Btn_Close writes the default preset, and then climb
            // is loaded and deleted.
            log = host.Run("scene Airport", "press LeftControl J", "click Item_Flare/CheckHold/CheckBox", "click Btn_Close",
                           "press LeftControl J", "click Btn_Load_a_preset___", "screen", "click Btn_climb", "screen", "click Btn_Delete", "screen", "quit");

            // The log is split at the load message, so before holds the picker as it was before
            // the load.
            int loaded = log.IndexOf("Loaded belt preset climb (4 item(s)).", StringComparison.Ordinal);
            Assert.True(loaded > 0, log);
            string before = log.Substring(0, loaded), after = log.Substring(loaded);
            Assert.Contains("5 items on the belt", before);
            // The default preset, labelled "(last used)", is listed above climb.
            Assert.True(before.IndexOf("Btn_default__last_used_/Text: \"default (last used)\"") < before.IndexOf("Btn_climb/Text: \"climb\""));
            Assert.True(before.IndexOf("Item_Flare/Name") < before.IndexOf("Item_Guidebook/Name"));
            Assert.Contains("Panel/Help: \"Loaded preset \"climb\".\"", after);
            Assert.Contains("4 items on the belt", after);
            // Flare is not in climb, so after the load its row falls below Guidebook.
            Assert.True(after.IndexOf("Item_Guidebook/Name") < after.IndexOf("Item_Flare/Name"));
            Assert.DoesNotContain("Flare", File.ReadAllText(host.ItemsFile));
            Assert.Contains("Panel/Help: \"Deleted preset \"climb\".\"", after);
            Assert.False(File.Exists(climb));
            // default.json still holds Flare from when the menu was closed; loading and deleting
            // climb did not change it.
            Assert.Contains("\"prefab\": \"Flare\"", File.ReadAllText(Path.Combine(host.Presets, "default.json")));
        }
    }

    [Collection("game")]
    public class PresetStoreTests
    {
        private readonly Game _game;

        public PresetStoreTests(Game game) { _game = game; }

        [Fact]
        public void NamesAreSanitizedAndListedByName()
        {
            _game.Fresh();
            // Whitespace-only names become empty, surrounding spaces are trimmed, '/' and control
            // characters become '_', and 50 characters are cut to 40.
            Assert.Equal(string.Empty, BeltPresetStore.Sanitize("   "));
            Assert.Equal("a_b", BeltPresetStore.Sanitize(" a/b "));
            Assert.Equal("x_y", BeltPresetStore.Sanitize("x\u0001y"));
            Assert.Equal(new string('n', 40), BeltPresetStore.Sanitize(new string('n', 50)));

            string folder = BeltPresetStore.FolderPath;
            string[] mine = { "cTest9", "aTest9", "BTest9" };
            try
            {
                foreach (string name in mine) File.WriteAllText(Path.Combine(folder, name + ".json"), "{}");

                List<string> names = BeltPresetStore.ListNames();

                // The order a, B, c ignores case. The "Test9" filter keeps other presets in the
                // shared folder out of the check.
                Assert.Equal(new[] { "aTest9", "BTest9", "cTest9" }, names.Where(n => n.EndsWith("Test9", StringComparison.Ordinal)));
            }
            finally
            {
                foreach (string name in mine) File.Delete(Path.Combine(folder, name + ".json"));
            }
        }

        [Fact]
        public void SaveLoadAndDeleteRefuseWhatTheyCannotDoAndChangeNothing()
        {
            _game.Fresh();
            string folder = BeltPresetStore.FolderPath;
            string error;
            try
            {
                Assert.False(BeltPresetStore.Save("  ", out error));
                Assert.Equal("Type a name for this preset first.", error);
                Assert.False(BeltPresetStore.Load("gone9", out error));
                Assert.Equal("Preset file is missing.", error);
                File.WriteAllText(Path.Combine(folder, "broken9.json"), "{\"items\": [");
                Assert.False(BeltPresetStore.Load("broken9", out error));
                Assert.StartsWith("Could not load preset: ", error);
                Assert.False(BeltPresetStore.Delete("Default", out error));
                Assert.Equal("The default preset is updated automatically when you close the menu.", error);
                Assert.False(BeltPresetStore.Delete("gone9", out error));
                Assert.Equal("No preset named \"gone9\".", error);
                // None of the refused calls changed the local list.
                Assert.Equal(4, BeltStore.LocalCount);

                // An empty host list is enough to put the host in control.
                BeltStore.ApplyHost(new List<BeltPick>());
                Assert.False(BeltPresetStore.Save("host9", out error));
                Assert.Equal("The host controls the belt list in this lobby.", error);
                Assert.False(BeltPresetStore.Load("host9", out error));
                Assert.Equal("The host controls the belt list in this lobby.", error);
                BeltStore.ClearHost();
                // The refused save never wrote host9.json.
                Assert.False(File.Exists(Path.Combine(folder, "host9.json")));
            }
            finally
            {
                BeltStore.ClearHost();
                File.Delete(Path.Combine(folder, "broken9.json"));
                // Restores the local defaults so the next test in the collection starts from them.
                BeltStore.ResetDefaults();
            }
        }
    }
}
