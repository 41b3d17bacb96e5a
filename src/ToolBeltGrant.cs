/*
 * Hands a belt entry to the local player and reports how it was delivered. Protected entries are
 * checked first for a copy that is held, in a slot, owned or lying in the world, and that copy is
 * reused before any new one is made. Otherwise a new item goes into the first empty pocket, the
 * inventory is sent to other clients, and that slot is equipped. If that fails, the item is
 * spawned in the hand instead. Any exception is logged and the result is Failed.
 */
using System;
using Photon.Pun;
using Zorro.Core;
using Zorro.Core.Serizalization;

namespace PEAK_Tool_Belt {
    internal static class ToolBeltGrant {
        /// <summary>
        /// Returns the result of the first path that succeeds. Any exception thrown along the way
        /// is caught at the bottom and becomes Failed.
        /// </summary>
        public static GrantResult TryGive(BeltEntry entry) {
            try {
                if (entry == null || entry.Prefab == null) return GrantResult.Failed;
                Character ch = Character.localCharacter;
                // Falls back to Player.localPlayer when there is no local character, but the next
                // check still requires both to be non-null.
                Player player = ch != null ? ch.player : Player.localPlayer;
                if (ch == null || player == null) return GrantResult.Failed;
                if (Plugin.IsGameplayBlocked()) return GrantResult.Failed;
                if (entry.Protected) {
                    if (ToolBeltMark.FindHeld(entry) != null) return GrantResult.EquippedExisting;
                    int slot = ToolBeltMark.FindOwnedSlot(player, entry);
                    if (slot >= 0) { Equip(ch, (byte)slot); return GrantResult.EquippedExisting; }
                    // An owned copy that has no slot index still counts as existing, and nothing
                    // is equipped.
                    if (ToolBeltMark.HasOwnedCopy(player, entry)) return GrantResult.EquippedExisting;
                    Item world = ToolBeltMark.FindWorldCopy(entry);
                    if (world != null) {
                        if (ToolBeltMark.CanPickup(player, entry)) {
                            // A successful pickup returns at once. If Interact throws, the code
                            // falls through to the destroy-and-respawn check below.
                            try { world.Interact(ch); return GrantResult.Recalled; }
                            catch (Exception e) { Plugin.Log.LogWarning("Could not pick up existing belt item: " + e.Message); }
                        }
                        // Only when pickup is allowed is the world copy destroyed and a new copy
                        // spawned. Otherwise the result is Recalled and nothing is spawned.
                        if (!ToolBeltMark.CanPickup(player, entry) || !ToolBeltMark.TryDestroyWorld(world))
                            return GrantResult.Recalled;
                    }
                }
                // Reached for every non-protected entry. A protected entry gets here only when no
                // copy was found or its world copy was destroyed.
                int empty = FindEmptyPocket(player);
                if (empty >= 0 && TryPutInPocket(player, entry, empty)) {
                    // The updated slots are sent to other clients before the new slot is equipped
                    // locally.
                    SyncInventory(player);
                    Equip(ch, (byte)empty);
                    return GrantResult.Pocket;
                }
                // Used when there is no empty pocket or the slot was still empty after SetItem.
                if (TrySpawnInHand(ch, entry)) return GrantResult.Hand;
                Plugin.Log.LogWarning("Could not give '" + entry.DisplayName + "'.");
                return GrantResult.Failed;
            } catch (Exception e) {
                Plugin.Log.LogError("Tool belt grant failed: " + e);
                return GrantResult.Failed;
            }
        }

        /// <summary>
        /// Returns the index of the first non-null empty item slot, or -1 when there is none. The
        /// backpack and temp slots are not searched.
        /// </summary>
        private static int FindEmptyPocket(Player player) {
            if (player == null || player.itemSlots == null) return -1;
            for (int i = 0; i < player.itemSlots.Length; i++) {
                ItemSlot slot = player.itemSlots[i];
                if (slot != null && slot.IsEmpty()) return i;
            }
            return -1;
        }

        private static bool TryPutInPocket(Player player, BeltEntry entry, int slotIndex) {
            if (player == null || player.itemSlots == null || entry == null || entry.Prefab == null)
                return false;
            if (slotIndex < 0 || slotIndex >= player.itemSlots.Length) return false;
            ItemSlot slot = player.itemSlots[slotIndex];
            if (slot == null || !slot.IsEmpty()) return false;
            // A new Guid-keyed instance is registered with the handler and given the entry's
            // Protected flag before it is placed in the slot.
            var data = new ItemInstanceData(Guid.NewGuid());
            ItemInstanceDataHandler.AddInstanceData(data);
            ToolBeltMark.Apply(data, entry.Protected);
            slot.SetItem(entry.Prefab, data);
            // Success is judged by whether the slot is filled afterwards.
            return !slot.IsEmpty();
        }

        private static void Equip(Character character, byte slotId) {
            if (character == null || character.refs == null || character.refs.items == null) return;
            try { character.refs.items.EquipSlot(Optionable<byte>.Some(slotId)); }
            catch (Exception e) { Plugin.Log.LogWarning("Could not equip slot " + slotId + ": " + e.Message); }
        }

        private static bool TrySpawnInHand(Character character, BeltEntry entry) {
            if (character == null || entry == null || entry.Prefab == null
                || character.refs == null || character.refs.items == null) return false;
            string prefab = ToolBeltItems.PrefabName(entry.Prefab);
            if (string.IsNullOrEmpty(prefab)) return false;
            try {
                // Records the expected prefab and Protected flag before spawning. A true result
                // only means SpawnItemInHand did not throw.
                ToolBeltMark.ExpectSpawn(prefab, entry.Protected);
                character.refs.items.SpawnItemInHand(prefab);
                return true;
            } catch (Exception e) {
                Plugin.Log.LogWarning("SpawnItemInHand failed for " + prefab + ": " + e.Message);
                return false;
            }
        }

        private static void SyncInventory(Player player) {
            try {
                PhotonView view = null;
                if (player != null) {
                    // Tries view first, then photonView, each in its own try so a failing accessor
                    // just leaves view null. With no view, no sync is sent.
                    try { view = player.view; } catch { }
                    if (view == null) { try { view = player.photonView; } catch { } }
                }
                if (view == null) return;
                var data = new InventorySyncData(player.itemSlots, player.backpackSlot, player.tempFullSlot);
                // Only RpcTarget.Others receive the data, because the local slots already hold the
                // item.
                view.RPC("SyncInventoryRPC", RpcTarget.Others, data.ToManagedArray<InventorySyncData>(), false);
            } catch (Exception e) {
                Plugin.Log.LogWarning("Inventory sync failed: " + e.Message);
            }
        }
    }
}
