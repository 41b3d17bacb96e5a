/*
 * Checks the belt's take rules inside the one shared game process. Each test starts from
 * Game.Fresh, then drives the T key through HoldT, or calls the plugin and the BeltStore and
 * ToolBeltItems statics directly. It asserts on pockets, the held item, HUD slot geometry and the
 * visible belt entries. The fixture is shared by the whole "game" collection, so tests that change
 * columns, the console or the store restore them in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Xunit;

namespace PEAK_Tool_Belt.Tests
{
    /// <summary>The rules under J2, J3 and J5: selection, consumption, cooldown, carry-over, HUD layout, scene gating, restock.</summary>
    [Collection("game")]
    public class BeltTakeRuleTests
    {
        private readonly Game _game;

        public BeltTakeRuleTests(Game game) { _game = game; }

        private static Plugin P => Plugin.Instance;
        private static ItemSlot[] Pockets => Player.localPlayer.itemSlots;

        private static void SetBelt(params BeltPick[] picks) => BeltStore.ReplaceLocal(picks);

        private static BeltPick Pick(string prefab, ushort id, bool isProtected, int count) =>
            new BeltPick { PrefabName = prefab, ItemId = id, Protected = isProtected, Count = count };

        /// <summary>
        /// Changes the key, then runs two frames so the assertions that follow see the belt after
        /// those frames.
        /// </summary>
        private static void HoldT(bool down)
        {
            Engine.SetKey(KeyCode.T, down);
            Engine.RunFrames(2);
        }

        /// <summary>
        /// Looks the slot up by its path under the HUD canvas. If that slot does not exist, Find
        /// returns null and reading gameObject throws.
        /// </summary>
        private static GameObject Slot(int index) =>
            GUIManager.instance.hudCanvas.transform.Find("ToolBeltHud/ToolBeltSlot_" + index).gameObject;

        /// <summary>
        /// Selection follows the pointer: enter selects slot 1 and exit clears it to -1. Releasing
        /// T with no selection closes the belt and puts nothing in any pocket.
        /// </summary>
        [Fact]
        public void PointerExitClearsTheSelection()
        {
            _game.Fresh();
            HoldT(true);
            ExecuteEvents.Execute(Slot(1), new PointerEventData(EventSystem.current), ExecuteEvents.pointerEnterHandler);
            Assert.Equal(1, P.SelectedIndex);
            ExecuteEvents.Execute(Slot(1), new PointerEventData(EventSystem.current), ExecuteEvents.pointerExitHandler);
            Assert.Equal(-1, P.SelectedIndex);

            HoldT(false);
            Assert.False(P.IsOpen);
            Assert.All(Pockets, s => Assert.True(s.IsEmpty()));
        }

        [Fact]
        public void OnlyPocketAndHandGrantsOfUnprotectedEntriesUseACopy()
        {
            _game.Fresh();
            SetBelt(Pick("Binoculars", 14, true, 1), Pick("Flare", 32, false, 2));
            // Every pocket is filled with a Lantern, so the unprotected Flare lands in
            // tempFullSlot and the protected Binoculars go to the hand.
            foreach (ItemSlot pocket in Pockets) pocket.SetItem(ItemDatabase.Instance.Find("Lantern"), new ItemInstanceData(Guid.NewGuid()));
            HoldT(true);
            P.GrantIndex(1);
            // Waits 0.4 s, past the 0.35 s window checked in the next test, so the following grant
            // is not dropped.
            Engine.Wait(0.4f);
            Assert.Equal("Flare", Player.localPlayer.tempFullSlot.prefab.name);
            // The Flare entry had a count of 2, so one grant leaves 1 remaining.
            Assert.Equal(1, ToolBeltItems.Visible[1].Remaining);

            P.GrantIndex(0);
            Engine.Wait(0.4f);
            Assert.Equal("Binoculars", Character.localCharacter.data.currentItem.Prefab.name);
            // A second Binoculars grant comes straight after the first, so the protected entry
            // must still show 1 remaining and both entries stay visible.
            P.GrantIndex(0);
            Assert.Equal(1, ToolBeltItems.Visible[0].Remaining);
            Assert.Equal(2, ToolBeltItems.VisibleCount);
            HoldT(false);
        }

        [Fact]
        public void ASecondClickOrReleaseWithin035SecondsGivesNothing()
        {
            _game.Fresh();
            HoldT(true);
            P.GrantIndex(0);
            // The grant of slot 1 comes straight after slot 0's, so it gives nothing and pocket 2
            // stays empty.
            P.GrantIndex(1);
            Assert.False(Pockets[0].IsEmpty());
            Assert.True(Pockets[1].IsEmpty());

            // 0.3 s is still inside 0.35 s, so releasing T over slot 1 gives nothing either.
            Engine.Wait(0.3f);
            P.SelectSlot(1);
            HoldT(false);
            Assert.True(Pockets[1].IsEmpty());

            // The waits, 0.3 plus 0.05, and the frames run by HoldT take the elapsed time past
            // 0.35 s, so this grant goes through.
            Engine.Wait(0.05f);
            HoldT(true);
            P.GrantIndex(1);
            Assert.False(Pockets[1].IsEmpty());
            HoldT(false);
        }

        [Fact]
        public void UsedCopiesCarryOverWhenTheAmountChanges()
        {
            _game.Fresh();
            // Count 5 with 3 copies used. Setting 4 leaves 4 - 3 = 1. Setting 2 gives 2 - 3, below
            // zero, so the entry is hidden. Making it protected shows it again with 1.
            SetBelt(Pick("Flare", 32, false, 5));
            for (int i = 0; i < 3; i++) ToolBeltItems.Consume(ToolBeltItems.Visible[0]);
            CatalogItem flare = ItemCatalog.Items.First(c => c.PrefabName == "Flare");

            BeltStore.SetCount(flare, 4);
            Assert.Equal(1, ToolBeltItems.Visible[0].Remaining);
            BeltStore.SetCount(flare, 2);
            Assert.Equal(0, ToolBeltItems.VisibleCount);
            BeltStore.SetProtected(flare, true);
            Assert.Equal(1, ToolBeltItems.Visible[0].Remaining);
        }

        [Fact]
        public void HudLaysSlotsInRowsOfTheColumnCountAboveTheHotbar()
        {
            _game.Fresh();
            Plugin.SetColumns(3);
            try
            {
                HoldT(true);
                // Slots of 80 with a gap of 6.4: three columns, two rows for the four defaults.
                var root = (RectTransform)GUIManager.instance.hudCanvas.transform.Find("ToolBeltHud");
                AssertNear(new Vector2(252.8f, 166.4f), root.sizeDelta);
                // The hotbar's top edge is at 110, the belt 28 above it.
                AssertNear(new Vector2(0f, 138f), root.anchoredPosition);
                // The column step is 80 + 6.4 = 86.4, so column 0 sits at -86.4 and column 2 at
                // +86.4. The second row is at 40, one step of 86.4 below the first row at 126.4.
                AssertNear(new Vector2(-86.4f, 126.4f), ((RectTransform)Slot(0).transform).anchoredPosition);
                AssertNear(new Vector2(86.4f, 126.4f), ((RectTransform)Slot(2).transform).anchoredPosition);
                AssertNear(new Vector2(-86.4f, 40f), ((RectTransform)Slot(3).transform).anchoredPosition);
            }
            finally
            {
                HoldT(false);
                // Puts the column count back to 5, the saved default, for later tests in the
                // collection.
                Plugin.SetColumns(5);
            }
        }

        /// <summary>
        /// Compares within 0.01, since sums such as 3 * 80 + 2 * 6.4 in float do not come out
        /// exact.
        /// </summary>
        private static void AssertNear(Vector2 expected, Vector2 actual)
        {
            Assert.Equal(expected.x, actual.x, 0.01f);
            Assert.Equal(expected.y, actual.y, 0.01f);
        }

        [Fact]
        public void BeltOpensOnlyInPlayWithNothingBlockingAndWarnsOnceWhenEmpty()
        {
            _game.Fresh("Title");
            HoldT(true);
            Assert.False(P.IsOpen);
            HoldT(false);

            _game.Fresh();
            // Escape is pressed again after the blocked check below, so the later checks are not
            // blocked by it.
            Engine.SetKey(KeyCode.Escape, true);
            Engine.RunFrame();
            Engine.SetKey(KeyCode.Escape, false);
            HoldT(true);
            Assert.False(P.IsOpen);
            HoldT(false);
            Engine.SetKey(KeyCode.Escape, true);
            Engine.RunFrame();
            Engine.SetKey(KeyCode.Escape, false);

            LoadingScreenHandler.loading = true;
            HoldT(true);
            Assert.False(P.IsOpen);
            HoldT(false);
            LoadingScreenHandler.loading = false;

            CharacterData data = Character.localCharacter.data;
            data.fullyPassedOut = true;
            HoldT(true);
            Assert.False(P.IsOpen);
            HoldT(false);
            data.fullyPassedOut = false;

            // The belt is open with slot 0 selected when the character dies. The next frame must
            // close it, and the release of T must give nothing.
            HoldT(true);
            P.SelectSlot(0);
            data.dead = true;
            Engine.RunFrame();
            Assert.False(P.IsOpen);
            HoldT(false);
            data.dead = false;
            Assert.All(Pockets, s => Assert.True(s.IsEmpty()));

            // Console.Out is redirected to count the warning lines, and restored in finally so
            // other tests keep their output.
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                // With an empty store, T is pressed twice. The check at the end expects exactly
                // one "no resolved items" line across both presses.
                BeltStore.ClearAll();
                HoldT(true);
                HoldT(false);
                HoldT(true);
                Assert.False(P.IsOpen);
            }
            finally
            {
                Console.SetOut(console);
                HoldT(false);
                BeltStore.ResetDefaults();
                HoldT(true);
                HoldT(false);
            }
            Assert.Single(log.ToString().Split('\n'), l => l.Contains("Tool belt has no resolved items."));
        }

        /// <summary>
        /// After the Flare is consumed and slot 1 stays selected, going to Title and back to
        /// Airport must bring the Flare back to its full count of 2 and reset the selection to 0.
        /// </summary>
        [Fact]
        public void EnteringPlayAgainFromTheTitleRestocksAndSelectsTheFirstSlot()
        {
            _game.Fresh();
            SetBelt(Pick("Binoculars", 14, true, 1), Pick("Flare", 32, false, 2), Pick("Guidebook", 34, true, 1));
            HoldT(true);
            P.SelectSlot(1);
            HoldT(false);
            ToolBeltItems.Consume(ToolBeltItems.Visible[1]);
            Assert.Equal(2, ToolBeltItems.VisibleCount);
            Assert.Equal(1, P.SelectedIndex);
            SceneManager.LoadScene("Title");
            SceneManager.LoadScene("Airport");
            Assert.Equal(2, ToolBeltItems.Visible[1].Remaining);
            Assert.Equal(0, P.SelectedIndex);
        }
    }
}
