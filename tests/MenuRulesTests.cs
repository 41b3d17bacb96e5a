/*
 * Checks the setup menu's rules inside the shared game process. Keys go in through Press. Menu
 * objects are found by name, including inactive ones, and clicks are sent through ExecuteEvents.
 * Belt edits go straight to BeltStore, and results are checked on ToolBeltMenu, BeltStore, the
 * saved items file, and the picker rows shown. Settings that a test changes, such as the menu key,
 * modifier and columns, are restored in finally blocks because the fixture is shared.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace PEAK_Tool_Belt.Tests
{
    /// <summary>The rules the setup menu rests on, driven in-process: hotkeys, belt edits, the picker's rows.</summary>
    [Collection("game")]
    public class MenuRulesTests
    {
        private readonly Game game;

        public MenuRulesTests(Game game)
        {
            this.game = game;
        }

        /// <summary>
        /// Holds the keys down for exactly one frame, then releases them and runs one more frame,
        /// so each call is a single complete press.
        /// </summary>
        private static void Press(params KeyCode[] keys)
        {
            foreach (KeyCode key in keys) Engine.SetKey(key, true);
            Engine.RunFrame();
            foreach (KeyCode key in keys) Engine.SetKey(key, false);
            Engine.RunFrame();
        }

        /// <summary>
        /// Depth-first search by name, starting with the root itself. It walks every child whether
        /// active or not, and gives null when nothing matches.
        /// </summary>
        private static Transform Find(Transform root, string name) =>
            root.name == name ? root : root.Cast<Transform>().Select(child => Find(child, name)).FirstOrDefault(found => found != null);

        /// <summary>
        /// Includes inactive objects, so the menu's parts can be found while it is closed.
        /// </summary>
        private static Transform Menu(string name) =>
            Find(Object.FindFirstObjectByType<ToolBeltMenu>(FindObjectsInactive.Include).transform, name);

        /// <summary>
        /// ExecuteHierarchy sends the click to the named object or to the nearest parent that
        /// handles it.
        /// </summary>
        private static void Click(string name) =>
            ExecuteEvents.ExecuteHierarchy(Menu(name).gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);

        private static CatalogItem Item(string prefab) => ItemCatalog.Items.First(item => item.PrefabName == prefab);

        /// <summary>
        /// Paths.ConfigPath is the temporary config folder the Game fixture sets up.
        /// </summary>
        private static string ItemsFile => File.ReadAllText(Path.Combine(Paths.ConfigPath, "telvedex.PEAK_Tool_Belt.items.json"));

        [Fact]
        public void MenuHotkeyTakesEitherSideOfItsModifierOrTheKeyAloneWhenNoModifierIsNeeded()
        {
            game.Fresh();
            try
            {
                // The modifier is required by default, so J alone does nothing. Right Control must
                // count the same as Left Control, and a second press closes the menu.
                Press(KeyCode.J);
                Assert.False(ToolBeltMenu.IsOpen);
                Press(KeyCode.RightControl, KeyCode.J);
                Assert.True(ToolBeltMenu.IsOpen);
                Press(KeyCode.LeftControl, KeyCode.J);
                Assert.False(ToolBeltMenu.IsOpen);

                Plugin.SetMenuModifier(KeyCode.LeftAlt);
                Press(KeyCode.LeftControl, KeyCode.J);
                Assert.False(ToolBeltMenu.IsOpen);
                Press(KeyCode.RightAlt, KeyCode.J);
                Assert.True(ToolBeltMenu.IsOpen);
                ToolBeltMenu.Close();

                // With no modifier set, J alone opens the menu. With Require set to false, J alone
                // opens it even though Left Shift is set.
                Plugin.SetMenuModifier(KeyCode.None);
                Press(KeyCode.J);
                Assert.True(ToolBeltMenu.IsOpen);
                ToolBeltMenu.Close();

                Plugin.SetMenuModifier(KeyCode.LeftShift);
                Plugin.SetRequireMenuModifier(false);
                Press(KeyCode.J);
                Assert.True(ToolBeltMenu.IsOpen);
            }
            finally
            {
                ToolBeltMenu.Close();
                Plugin.SetMenuModifier(KeyCode.LeftControl);
                Plugin.SetRequireMenuModifier(true);
            }
        }

        [Fact]
        public void ListeningForABindSwallowsTheMenuHotkeyAndOneToggleCountsPerFrame()
        {
            game.Fresh();
            try
            {
                // Two toggles in one frame: only the first counts, so the menu stays open.
                ToolBeltMenu.Toggle();
                ToolBeltMenu.Toggle();
                Assert.True(ToolBeltMenu.IsOpen);
                Engine.RunFrame();

                // While listening, Ctrl+K becomes the new bind and must not toggle the menu. The
                // next Ctrl+K closes the menu under the new binding.
                Click("Btn_J");
                Assert.True(ToolBeltMenu.IsListeningForHotkey);
                Press(KeyCode.LeftControl, KeyCode.K);
                Assert.Equal(KeyCode.K, Plugin.GetMenuKey());
                Assert.True(ToolBeltMenu.IsOpen);
                Press(KeyCode.LeftControl, KeyCode.K);
                Assert.False(ToolBeltMenu.IsOpen);
            }
            finally
            {
                ToolBeltMenu.Close();
                Plugin.SetMenuKey(KeyCode.J);
            }
        }

        [Fact]
        public void OpenMenuHoldsTheLookAndTheGameInput()
        {
            game.Fresh();
            Character character = Character.localCharacter;
            character.data.lookValues = new Vector2(10f, 20f);
            Press(KeyCode.LeftControl, KeyCode.J);
            // The look is overwritten after the menu opens, but one frame later it must be back at
            // the values it had when the menu opened.
            character.data.lookValues = new Vector2(99f, 99f);
            Engine.RunFrame();

            Assert.Equal(10f, character.data.lookValues.x);
            Assert.Equal(20f, character.data.lookValues.y);
            Assert.False(character.CanDoInput());
            ToolBeltMenu.Close();
        }

        [Fact]
        public void BeltEditsFollowTheirRulesAndAreSaved()
        {
            game.Fresh();
            // Lantern is not on the belt, so changing its protection and count must not add it.
            BeltStore.SetProtected(Item("Lantern"), false);
            BeltStore.SetCount(Item("Lantern"), 5);
            Assert.False(BeltStore.IsOnBelt(42, "Lantern"));

            BeltStore.SetOnBelt(Item("RopeSpool"), true);
            // Count 0 is raised to 1 and 150 is lowered to 99, and the result is saved. LocalCount
            // 5 is the four defaults plus RopeSpool.
            BeltStore.SetCount(Item("RopeSpool"), 0);
            Assert.Equal(1, BeltStore.GetCount(46, "RopeSpool"));
            BeltStore.SetCount(Item("RopeSpool"), 150);
            Assert.Equal(99, BeltStore.GetCount(46, "RopeSpool"));
            Assert.Contains("\"prefab\": \"RopeSpool\", \"isProtected\": false, \"count\": 99", ItemsFile);
            Assert.Equal(5, BeltStore.LocalCount);
        }

        [Fact]
        public void HostListMakesLocalEditsNoOps()
        {
            game.Fresh();
            string before = ItemsFile;
            // While a host list is applied, local edits do nothing: the local snapshot and the
            // file stay unchanged. Belt checks answer from the host list instead.
            BeltStore.ApplyHost(new List<BeltPick> { new BeltPick { ItemId = 32, PrefabName = "Flare", Count = 2 } });
            try
            {
                BeltStore.SetOnBelt(Item("RopeSpool"), true);
                BeltStore.SetProtected(Item("Lantern"), true);
                BeltStore.SetOnBelt(Item("Bugle"), false);
                BeltStore.ClearAll();
                Assert.Equal(new[] { "Binoculars", "Bugle", "Compass", "Guidebook" }, BeltStore.SnapshotLocal().Select(p => p.PrefabName));
                Assert.Equal(before, ItemsFile);
                Assert.True(BeltStore.IsOnBelt(32, "Flare"));
            }
            finally
            {
                BeltStore.ClearHost();
            }
        }

        [Fact]
        public void PickerListsBeltItemsFirstCleansAmountsAndFiltersUntilRebuilt()
        {
            game.Fresh();
            BeltStore.SetOnBelt(Item("TrailMix"), true);
            ToolBeltMenu.Toggle();
            Transform list = Menu("Header").parent;
            TMP_InputField search = Menu("Search").GetComponent<TMP_InputField>();
            string[] Shown() => list.Cast<Transform>().Where(row => row.gameObject.activeSelf).Select(row => row.name).ToArray();

            // The header comes first, then belt entries (the defaults, then the added TrailMix),
            // then the remaining catalog items. That makes nine rows for eight items.
            Assert.Equal(new[] { "Header", "Item_Binoculars", "Item_Bugle", "Item_Compass", "Item_Guidebook", "Item_TrailMix",
                                 "Item_Flare", "Item_Lantern", "Item_RopeSpool" }, Shown());
            TMP_InputField amount = Find(Menu("Item_TrailMix"), "Amount").GetComponent<TMP_InputField>();
            amount.SimulateTyping("1x23");
            amount.SimulateSubmit();
            Assert.Equal(12, BeltStore.GetCount(60, "TrailMix"));
            // An empty amount is stored as 1, and the field is rewritten to show "1".
            amount.SimulateTyping(string.Empty);
            amount.SimulateSubmit();
            Assert.Equal(1, BeltStore.GetCount(60, "TrailMix"));
            Assert.Equal("1", amount.text);

            // The search ignores case. The reset button keeps the filter, and text of only spaces
            // shows all nine rows again.
            search.SimulateTyping("ropespool");
            Assert.Equal(new[] { "Header", "Item_RopeSpool" }, Shown());
            Click("Btn_Reset_defaults");
            Assert.Equal(new[] { "Header", "Item_RopeSpool" }, Shown());
            search.SimulateTyping("  ");
            Assert.Equal(9, Shown().Length);

            // A filter typed before loading another scene is not kept: the rebuilt picker shows
            // all nine rows.
            search.SimulateTyping("bin");
            game.Fresh("Level_1");
            ToolBeltMenu.Toggle();
            list = Menu("Header").parent;
            Assert.Equal(9, Shown().Length);
            ToolBeltMenu.Close();
        }

        [Fact]
        public void ColumnChangeRelaysTheOpenBelt()
        {
            game.Fresh();
            Engine.SetKey(KeyCode.T, true);
            try
            {
                Engine.RunFrames(2);
                Plugin.SetColumns(3);
                Engine.RunFrame();
                RectTransform first = (RectTransform)Find(GUIManager.instance.transform, "ToolBeltSlot_0");
                RectTransform fourth = (RectTransform)Find(GUIManager.instance.transform, "ToolBeltSlot_3");

                // With three columns, slot 3 starts a second row: it has the same x as slot 0 and
                // a lower y.
                Assert.Equal(first.anchoredPosition.x, fourth.anchoredPosition.x);
                Assert.True(fourth.anchoredPosition.y < first.anchoredPosition.y);
            }
            finally
            {
                Engine.SetKey(KeyCode.T, false);
                Plugin.SetColumns(5);
            }
        }

        [Fact]
        public void PrettyKeyNamesDigitsAndKeypadKeys()
        {
            // Digit keys show as the bare digit, and keypad keys show with a "Num " prefix.
            Assert.Equal("5", Plugin.PrettyKey(KeyCode.Alpha5));
            Assert.Equal("Num 7", Plugin.PrettyKey(KeyCode.Keypad7));
        }
    }
}
