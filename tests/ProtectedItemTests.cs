/*
 * Checks that a protected belt item is reused rather than duplicated and is destroyed rather than
 * dropped. ProtectedItemHostTests scripts the host, and Take builds the hold-T, pick-slot, release
 * sequence. ProtectedItemTests call ToolBeltGrant.TryGive and ToolBeltMark directly on the local
 * character of the shared game fixture, advancing time with Engine. Together they cover which
 * GrantResult comes back, where a marked copy lands, how a world copy is chosen, and what a drop
 * does.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using Zorro.Core;

namespace PEAK_Tool_Belt.Tests
{
    /// <summary>J4: a protected belt entry is never used up and never exists twice.</summary>
    public class ProtectedItemHostTests
    {
        /// <summary>
        /// T is held for two frames so the belt is open before the slot is entered, and the 0.5 s
        /// wait lets the grant finish before the next command.
        /// </summary>
        private static string[] Take(int slot) =>
            new[] { "down T", "frames 2", "enter ToolBeltSlot_" + slot, "up T", "frames 2", "wait 0.5" };

        [Fact]
        public void TakingAgainReusesTheCopyQRemovesItAndAWorldCopyIsRecalledOnlyIntoAFreePocket()
        {
            using var host = new Host();
            // Slot 0 (Binoculars) is taken twice and then dropped with Q. A spawned Compass is
            // taken from slot 2, slots 1 and 3 then fill the pockets, and slot 0 is taken again
            // with a Binoculars lying in the world.
            string log = host.Run(new[] { "scene Airport" }
                .Concat(Take(0)).Concat(Take(0)).Concat(new[] { "inventory", "press Q", "inventory", "spawn Compass" })
                .Concat(Take(2)).Concat(new[] { "inventory" })
                .Concat(Take(1)).Concat(Take(3)).Concat(new[] { "spawn Binoculars" }).Concat(Take(0)).Concat(new[] { "inventory" }).ToArray());

            // Each inventory dump starts with "held: ", so the four dumps are the four parts after
            // the first split.
            string[] inv = log.Split("held: ").Skip(1).ToArray();
            Assert.Equal(4, inv.Length);
            string guid = inv[0].Split('{', '}')[1];
            Assert.StartsWith("Binoculars {" + guid + "} [belt, protected]", inv[0]);
            // The second take reused the first copy: it has the same id and pocket 2 stays empty.
            Assert.Contains("pocket 1: Binoculars {" + guid + "} [belt, protected]", inv[0]);
            Assert.Contains("pocket 2: empty", inv[0]);
            // Q removed the protected Binoculars entirely instead of dropping it.
            Assert.StartsWith("nothing", inv[1]);
            Assert.DoesNotContain("Binoculars", inv[1]);
            Assert.Contains("pocket 1: Compass {", inv[2]);
            // The Compass lying in the world was recalled into pocket 1, and none is left on the
            // ground.
            Assert.DoesNotContain("ground:", inv[2]);
            // all pockets full: the world copy cannot be picked up and stays where it lies
            Assert.Contains("pocket 3: Guidebook {", inv[3]);
            Assert.Contains("ground: Binoculars {", inv[3]);
        }
    }

    [Collection("game")]
    public class ProtectedItemTests
    {
        private readonly Game _game;

        public ProtectedItemTests(Game game) { _game = game; }

        private static Character Ch => Character.localCharacter;

        private static BeltEntry Entry(string prefab) => ToolBeltItems.Visible.First(e => e.PrefabName == prefab);

        /// <summary>
        /// Builds an unprotected entry with a spawn limit of 3 that is not taken from the visible
        /// belt list.
        /// </summary>
        private static BeltEntry Unprotected(string prefab)
        {
            Item item = ItemDatabase.Instance.Find(prefab);
            return new BeltEntry { ItemId = item.itemID, PrefabName = prefab, DisplayName = prefab, SpawnLimit = 3, Remaining = 3, Prefab = item };
        }

        /// <summary>
        /// The item lies on the ground at the given distance along x from the character's centre,
        /// with a fresh instance id.
        /// </summary>
        private static Item Ground(string prefab, float distance) =>
            Item.Spawn(ItemDatabase.Instance.Find(prefab), new ItemInstanceData(Guid.NewGuid()), ItemState.Ground, Ch.Center + new Vector3(distance, 0f, 0f));

        private static int Live(string prefab) => Item.ALL_ACTIVE_ITEMS.Count(i => i != null && i.Prefab.name == prefab);

        /// <summary>
        /// Fresh instance data carrying the belt mark, protected or not.
        /// </summary>
        private static ItemInstanceData Marked(bool isProtected)
        {
            var data = new ItemInstanceData(Guid.NewGuid());
            ToolBeltMark.Apply(data, isProtected);
            return data;
        }

        [Fact]
        public void GrantingAgainUsesTheHeldPocketTemporaryOrBackpackCopy()
        {
            _game.Fresh();
            BeltEntry bino = Entry("Binoculars");
            Player player = Ch.player;
            player.itemSlots[0].SetItem(bino.Prefab, Marked(true));

            Ch.refs.items.EquipSlot(Optionable<byte>.Some(1));
            Engine.RunFrame();
            // Binoculars is already in pocket 0, so the grant only selects slot 0 instead of slot
            // 1.
            Assert.Equal(GrantResult.EquippedExisting, ToolBeltGrant.TryGive(bino));
            Assert.Equal((byte)0, Ch.refs.items.currentSelectedSlot.Value);
            Assert.Equal("Binoculars", Ch.data.currentItem.Prefab.name);

            // In the temporary slot, not held: that slot is equipped.
            player.tempFullSlot.SetItem(player.itemSlots[0].prefab, player.itemSlots[0].data);
            player.itemSlots[0].EmptyOut();
            Ch.refs.items.EquipSlot(Optionable<byte>.Some(1));
            Assert.Equal(GrantResult.EquippedExisting, ToolBeltGrant.TryGive(bino));
            Assert.Equal(Player.TempSlotID, Ch.refs.items.currentSelectedSlot.Value);
            Assert.NotNull(Ch.data.currentItem);

            // Only in the backpack: it counts as owned, nothing is made.
            Ch.refs.items.EquipSlot(Optionable<byte>.Some(1));
            var bag = new BackpackData();
            bag.Init();
            bag.itemSlots[2].SetItem(bino.Prefab, player.tempFullSlot.data);
            player.tempFullSlot.EmptyOut();
            var bagData = new ItemInstanceData(Guid.NewGuid());
            bagData.RegisterEntry(DataEntryKey.Backpack, bag);
            player.backpackSlot.SetItem(ItemDatabase.Instance.Find("Lantern"), bagData);
            Engine.RunFrame();
            // A copy only in the backpack counts as owned: no pocket is filled and no Binoculars
            // is spawned.
            Assert.Equal(GrantResult.EquippedExisting, ToolBeltGrant.TryGive(bino));
            Engine.RunFrame();
            Assert.True(player.itemSlots.All(s => s.IsEmpty()) && player.tempFullSlot.IsEmpty());
            Assert.Equal(0, Live("Binoculars"));
            player.backpackSlot.EmptyOut();
        }

        [Fact]
        public void APocketIsFilledElseTheHandGetsAMarkedCopy()
        {
            _game.Fresh();
            Player player = Ch.player;
            // The Lantern fills pocket 0, so the first grant goes to pocket 1.
            player.itemSlots[0].SetItem(ItemDatabase.Instance.Find("Lantern"), new ItemInstanceData(Guid.NewGuid()));

            Assert.Equal(GrantResult.Pocket, ToolBeltGrant.TryGive(Entry("Bugle")));
            Assert.True(ToolBeltMark.IsProtectedBeltItem(null, player.itemSlots[1].data));
            Assert.Equal(GrantResult.Pocket, ToolBeltGrant.TryGive(Unprotected("Flare")));
            Assert.True(ToolBeltMark.IsBeltMarked(player.itemSlots[2].data));
            // The unprotected Flare carries the belt mark but not the protected flag.
            Assert.False(ToolBeltMark.IsProtectedBeltItem(null, player.itemSlots[2].data));

            // All pockets full: spawned into the hand, marked by the deferred tag in the window.
            Assert.Equal(GrantResult.Hand, ToolBeltGrant.TryGive(Entry("Binoculars")));
            // The hand copy is marked a moment after it spawns; 0.3 s lets that deferred tag land.
            Engine.Wait(0.3f);
            Item held = Ch.data.currentItem;
            Assert.True(ToolBeltMark.IsProtectedBeltItem(held));
            Assert.True(ToolBeltMark.IsProtectedBeltItem(null, player.tempFullSlot.data));

            // Data replaced by a sync keeps the mark; so do stash and equip again.
            held.SetItemInstanceDataRPC(new ItemInstanceData(Guid.NewGuid()));
            Assert.True(ToolBeltMark.IsProtectedBeltItem(held));
            Ch.refs.items.EquipSlot(Optionable<byte>.Some(0));
            Assert.Equal(GrantResult.EquippedExisting, ToolBeltGrant.TryGive(Entry("Binoculars")));
            Engine.Wait(0.3f);
            Assert.True(ToolBeltMark.IsProtectedBeltItem(Ch.data.currentItem));

            // Another prefab than the expected one, or a spawn past the 8 s window, stays unmarked.
            Ch.refs.items.EquipSlot(Optionable<byte>.Some(0));
            ToolBeltMark.ExpectSpawn("TrailMix", true);
            Ch.refs.items.SpawnItemInHand("Lantern");
            // A Lantern does not match the expected TrailMix, and the TrailMix spawned after the
            // 8.1 s wait falls outside the window.
            Engine.Wait(8.1f);
            Assert.False(ToolBeltMark.IsBeltMarked(Ch.data.currentItem.data));
            Ch.refs.items.SpawnItemInHand("TrailMix");
            Engine.Wait(0.3f);
            Assert.False(ToolBeltMark.IsBeltMarked(Ch.data.currentItem.data));
        }

        [Fact]
        public void WorldCopyIsTheLastHeldOrMarkedOneElseTheNearestNeverHeldWithin25()
        {
            _game.Fresh();
            Character local = Ch;
            Character other = new GameObject("Other").AddComponent<Character>();
            // localCharacter is set back after the second Character is made, so Ch still refers to
            // the original character.
            Character.localCharacter = local;
            try
            {
                BeltEntry compass = Entry("Compass");
                Item far = Ground("Compass", 30f);
                Assert.Null(ToolBeltMark.FindWorldCopy(compass));
                Item heldByOther = Ground("Compass", 3f);
                heldByOther.holderCharacter = other;
                Item droppedByOther = Ground("Compass", 4f);
                droppedByOther.lastHolderCharacter = other;
                // Copies held or last held by another character never count, and the one at 30 is
                // beyond 25.
                Assert.Null(ToolBeltMark.FindWorldCopy(compass));
                Item near = Ground("Compass", 12f);
                Ground("Compass", 20f);
                // The nearer of the two never-held copies, at 12, wins over the one at 20.
                Assert.Same(near, ToolBeltMark.FindWorldCopy(compass));

                far.lastHolderCharacter = local;
                Assert.Same(far, ToolBeltMark.FindWorldCopy(compass));
                far.lastHolderCharacter = null;
                ToolBeltMark.Apply(far.data, false);
                // A copy last held by this character, or one carrying the belt mark, is chosen
                // even at 30.
                Assert.Same(far, ToolBeltMark.FindWorldCopy(compass));
            }
            finally
            {
                Character.localCharacter = local;
                UnityEngine.Object.Destroy(other.gameObject);
                // Unity destroys objects at the end of the frame, so one frame is run to remove
                // the extra character.
                Engine.RunFrame();
            }
        }

        [Fact]
        public void DropsRemoveProtectedItemsAndLeaveOthersOnTheGround()
        {
            _game.Fresh();
            Player player = Ch.player;
            Assert.Equal(GrantResult.Pocket, ToolBeltGrant.TryGive(Unprotected("Flare")));
            Engine.SetKey(KeyCode.Q, true);
            Engine.RunFrame();
            Engine.SetKey(KeyCode.Q, false);
            Engine.RunFrame();
            Assert.True(player.itemSlots[0].IsEmpty());
            // The unprotected Flare dropped with Q still exists.
            Assert.Equal(1, Live("Flare"));

            // A pocket dropped through the slot RPC, not held.
            player.itemSlots[0].SetItem(ItemDatabase.Instance.Find("Compass"), Marked(true));
            player.itemSlots[1].SetItem(ItemDatabase.Instance.Find("Lantern"), Marked(false));
            Ch.refs.items.DropItemFromSlotRPC(0, Ch.Center);
            Ch.refs.items.DropItemFromSlotRPC(1, Ch.Center);
            Engine.RunFrame();
            Assert.True(player.itemSlots[0].IsEmpty() && player.itemSlots[1].IsEmpty());
            Assert.Equal(0, Live("Compass"));
            // Dropping through the slot RPC destroys the protected Compass and leaves the
            // unprotected Lantern.
            Assert.Equal(1, Live("Lantern"));
        }
    }
}
