/*
 * Plays scripted command lists through the example host and checks the setup menu through its text
 * log, the saved items file and the belt opened afterwards. Screens cuts the log into snapshots,
 * so output printed between two `screen` commands, such as an `inventory` dump, belongs to the
 * later snapshot. Row reads one picker row from a snapshot, and Items reads the saved list with
 * '\n' line endings so it can be compared with plain literals. Each test owns its Host, and a
 * second Run on the same host sees the files the first one wrote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace PEAK_Tool_Belt.Tests
{
    /// <summary>The setup menu's jobs (J6, J7, J8, J10, J12), each played from the example host.</summary>
    public class MenuTests
    {
        /// <summary>The output cut after each `screen` (its last line is the cursor state).</summary>
        private static List<string> Screens(string log)
        {
            // Each line is added to the current snapshot before the check, so a snapshot ends with
            // its cursor line. Lines after the last cursor line never form a snapshot: the lines
            // a, "cursor: free", b give one snapshot of the first two, and b is dropped.
            var screens = new List<string>();
            var screen = new StringBuilder();
            foreach (string line in log.Split('\n'))
            {
                screen.AppendLine(line);
                if (!line.StartsWith("cursor: ")) continue;
                screens.Add(screen.ToString());
                screen.Clear();
            }
            return screens;
        }

        /// <summary>A picker row as shown: its Belt and Protected boxes and its Amount field, joined by '|'.</summary>
        private static string Row(string screen, string prefab)
        {
            string[] lines = screen.Split('\n');
            int name = Array.FindIndex(lines, line => line.Contains("Item_" + prefab + "/Name"));
            return string.Join("|", lines.Skip(name - 3).Take(3).Select(line => line.Trim().Replace("CheckHold/", string.Empty)));
        }

        /// <summary>
        /// Line endings are normalized so the file can match the '\n'-only JSON literal in
        /// PickerEditsAreSavedCountedAndSeenByTheBelt.
        /// </summary>
        private static string Items(Host host) => File.ReadAllText(host.ItemsFile).Replace("\r\n", "\n");

        [Fact]
        public void MenuHotkeyOpensAMenuThatHoldsTheGameAndEscOrCloseShutsIt()
        {
            using var host = new Host();
            // T takes slot 0 once before the menu opens. Later, T, 2 and Q are pressed while the
            // menu is open, and the snapshots show that they reach neither the belt nor the held
            // item.
            string log = host.Run("scene Airport", "down T", "frames 2", "enter ToolBeltSlot_0", "up T", "frames 2",
                "press LeftControl J", "drag TitleBar 40 -25", "down T", "frames 3", "press Alpha2", "press Q", "up T", "screen", "inventory",
                "press Escape", "screen", "press RightControl J", "screen", "click Btn_Close", "screen");
            List<string> screens = Screens(log);

            Assert.Contains("TitleBar at (1000.00, 515.00)", log);
            string open = screens[0];
            foreach (string shown in new[] { "TitleBar/Title: \"PEAK Tool Belt\"", "Panel/Help: \"Check items onto the belt.",
                                             "Toggle_Show_Tool_Belt_on_the_pause_menu: [ ]", "Btn_J/Text: \"J\"",
                                             "Panel/Count: \"4 items on the belt  ·  8 in the game\"", "Panel/Search: []",
                                             "Btn_Reset_defaults", "Header/ProtectedHdr", "cursor: free, visible" })
                Assert.Contains(shown, open);
            // Guidebook, which is on the default belt, is listed before Flare, which is not.
            Assert.True(open.IndexOf("Item_Guidebook/") < open.IndexOf("Item_Flare/"));
            Assert.DoesNotContain("ToolBeltSlot_", open);
            // The inventory dump printed after the first snapshot lands in this one. Binoculars is
            // still held even though Alpha2 and Q were pressed while the menu was open.
            Assert.Contains("held: Binoculars", screens[1]);
            Assert.DoesNotContain("TitleBar", screens[1]);
            // Escape shuts the menu without opening the pause menu.
            Assert.DoesNotContain("Resume", screens[1]);
            Assert.Contains("cursor: locked, hidden", screens[1]);
            Assert.True(File.Exists(Path.Combine(host.Presets, "default.json")));
            Assert.Contains("TitleBar", screens[2]);
            Assert.DoesNotContain("TitleBar", screens[3]);
            Assert.Contains("cursor: locked, hidden", screens[3]);
        }

        [Fact]
        public void PickerEditsAreSavedCountedAndSeenByTheBelt()
        {
            using var host = new Host();
            // Clicks RopeSpool's belt box and sets its amount to 5, clicks Flare's second
            // (Protected) box and Bugle's belt box, then searches "bin", and finally opens the
            // belt with T.
            List<string> screens = Screens(host.Run("scene Airport", "press LeftControl J", "click Item_RopeSpool/CheckBox",
                "type Item_RopeSpool/Amount 5", "submit Item_RopeSpool/Amount", "click Item_Flare/CheckBox#2", "click Item_Bugle/CheckBox",
                "screen", "type Search bin", "screen", "press Escape", "down T", "frames 2", "screen"));

            // Bugle (id 15) is gone. Flare is saved as protected with count 1 even though only its
            // Protected box was clicked, and RopeSpool keeps the typed 5.
            Assert.Equal("{\n    \"version\": 2,\n    \"items\": [\n" +
                         "        {\"id\": 14, \"prefab\": \"Binoculars\", \"isProtected\": true, \"count\": 1},\n" +
                         "        {\"id\": 23, \"prefab\": \"Compass\", \"isProtected\": true, \"count\": 1},\n" +
                         "        {\"id\": 32, \"prefab\": \"Flare\", \"isProtected\": true, \"count\": 1},\n" +
                         "        {\"id\": 34, \"prefab\": \"Guidebook\", \"isProtected\": true, \"count\": 1},\n" +
                         "        {\"id\": 46, \"prefab\": \"RopeSpool\", \"isProtected\": false, \"count\": 5}\n    ]\n}\n", Items(host));
            Assert.Contains("Panel/Count: \"5 items on the belt", screens[0]);
            Assert.Equal("CheckBox: [x]|CheckBox: [ ]|Amount: [5]", Row(screens[0], "RopeSpool"));
            // Of these three rows, only the unprotected belt row has an editable Amount. The
            // protected Flare row and the off-belt Bugle row both show it locked at 1.
            Assert.Equal("CheckBox: [x]|CheckBox: [x]|Amount: [1] (locked)", Row(screens[0], "Flare"));
            Assert.Equal("CheckBox: [ ]|CheckBox: [ ]|Amount: [1] (locked)", Row(screens[0], "Bugle"));
            Assert.Contains("Item_Binoculars/Name", screens[1]);
            // Exactly one line naming an item row is left after the search "bin".
            Assert.Single(screens[1].Split('\n'), line => line.Contains("Item_"));
            string belt = screens[2];
            Assert.Contains("icon Flare", belt);
            Assert.Contains("icon RopeSpool", belt);
            Assert.DoesNotContain("icon Bugle", belt);
        }

        [Fact]
        public void ClearBeltAndResetDefaultsRewriteTheListWithTheirHelpLines()
        {
            using var host = new Host();
            string cleared = Screens(host.Run("scene Airport", "press LeftControl J", "click Btn_Clear_belt", "screen"))[0];

            Assert.Contains("Panel/Help: \"Belt cleared. Check items to add them back.\"", cleared);
            Assert.Contains("Panel/Count: \"0 items on the belt", cleared);
            Assert.DoesNotContain("CheckBox: [x]", cleared);
            Assert.Contains("\"items\": [\n    ]", Items(host));

            // The file is replaced with a list that holds none of the defaults, so the reset must
            // drop Flare and bring back all four defaults as protected.
            File.WriteAllText(host.ItemsFile, "{\"version\": 2, \"items\": [{\"id\": 32, \"prefab\": \"Flare\", \"isProtected\": false, \"count\": 3}]}");
            string reset = Screens(host.Run("scene Airport", "press LeftControl J", "click Btn_Reset_defaults", "screen"))[0];

            Assert.Contains("Panel/Help: \"Restored binoculars, bugle, compass, and guidebook.\"", reset);
            Assert.Contains("Panel/Count: \"4 items on the belt", reset);
            foreach (string name in new[] { "Binoculars", "Bugle", "Compass", "Guidebook" })
                Assert.Contains(name + "\", \"isProtected\": true", Items(host));
            Assert.DoesNotContain("Flare", Items(host));
        }

        [Fact]
        public void SettingsTakeEffectAtOnceAndAreKeptInTheConfigFile()
        {
            using var host = new Host();
            // First run: the pause-menu toggle is switched on, and the two Escapes close the menu
            // and open the pause menu, whose snapshot becomes screens[0].
            List<string> screens = Screens(host.Run("scene Airport", "press LeftControl J", "click Toggle_Show_Tool_Belt_on_the_pause_menu",
                "press Escape", "press Escape", "screen"));
            Assert.Contains("ShowPauseMenuButton = true", File.ReadAllText(host.CfgFile));
            // Second run on the same host. A mouse click while Btn_J waits for a key is not taken
            // as the key (screens[1]), and Escape cancels the wait without closing the menu
            // (screens[2]). K, G and 3 columns are then set (screens[3]).
            screens.AddRange(Screens(host.Run("scene Airport", "press Escape", "click PTB_PauseToolBelt", "click Toggle_Show_Tool_Belt_on_the_pause_menu",
                "click Btn_Left_Ctrl", "click Btn_Left_Alt", "click Btn_J", "press Mouse0", "screen", "press Escape", "screen",
                "click Btn_J", "press K", "click Btn_T", "press G", "click Btn_5", "click Options/Btn_3", "screen",
                "press Escape", "press Escape", "screen", "press Escape", "press LeftControl K", "screen", "press LeftAlt K", "screen",
                "press Escape", "down G", "frames 2", "screen", "up G", "press LeftAlt K", "click Toggle_Require_menu_modifier__Ctrl_J_")));

            Assert.Contains("PTB_PauseToolBelt/Text: \"Tool Belt\"", screens[0]);
            Assert.Contains("Btn_J/Text: \"Press a key...\"", screens[1]);
            Assert.Contains("Btn_J/Text: \"J\"", screens[2]);
            Assert.Contains("TitleBar", screens[2]);
            foreach (string label in new[] { "Btn_Left_Ctrl/Text: \"Left Alt\"", "Btn_J/Text: \"K\"", "Btn_T/Text: \"G\"", "Btn_5/Text: \"3\"" })
                Assert.Contains(label, screens[3]);
            Assert.Contains("Resume", screens[4]);
            Assert.DoesNotContain("Tool Belt\"", screens[4]);
            // With the modifier now Left Alt, Left Ctrl+K does not open the menu but Left Alt+K
            // does.
            Assert.DoesNotContain("TitleBar", screens[5]);
            Assert.Contains("TitleBar", screens[6]);
            Assert.Contains("ToolBeltSlot_3", screens[7]);

            // The previous run ended by switching off the required modifier, so this log names K
            // alone.
            string log = host.Run("quit");
            Assert.Contains("Open the menu with K.", log);
            string cfg = File.ReadAllText(host.CfgFile);
            foreach (string key in new[] { "OpenToolBelt = G", "MenuKey = K", "MenuModifier = LeftAlt", "ShowPauseMenuButton = false", "RequireMenuModifier = false", "Columns = 3" })
                Assert.Contains(key, cfg);
        }

        [Fact]
        public void ItemAddedLateIsFoundListedAndResolvesItsBeltEntry()
        {
            using var host = new Host();
            File.WriteAllText(host.ItemsFile, "{\"version\": 2, \"items\": [{\"id\": 14, \"prefab\": \"Binoculars\", \"isProtected\": true, \"count\": 1}, " +
                                              "{\"id\": 70, \"prefab\": \"Piton\", \"isProtected\": false, \"count\": 2}]}");
            // Piton is added while the menu is open, and the menu is shown again 2.1 s later.
            string log = host.Run("scene Airport", "press LeftControl J", "additem Piton 70 Piton", "wait 2.1", "screen",
                "press Escape", "down T", "frames 2", "screen");
            List<string> screens = Screens(log);

            // The waiting belt entry resolves once Piton exists, and the game's item count grows
            // from 8 to 9.
            Assert.Contains("Belt resolved 1 slot(s).", log);
            Assert.Contains("Found 1 more item(s) after PEAKLib/mod load (9 total).", log);
            Assert.Contains("Item_Piton/Name: \"Piton\"", screens[0]);
            Assert.Contains("·  9 in the game", screens[0]);
            Assert.Contains("icon Piton", screens[1]);
        }
    }
}
